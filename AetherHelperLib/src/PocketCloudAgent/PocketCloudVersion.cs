/*
 * Holds the agent's version number as a single string constant.
 */
namespace PocketCloudAgent
{
    class PocketCloudVersion
    {
        public const string version = "2.8.37";
    }
}
