using System.Reflection;

// The version the update check compares with the server's: the product's one version string.
[assembly: AssemblyVersion(PocketCloudAgent.PocketCloudVersion.version)]
