/*
 * Provides the shared fixtures for these tests. TempFolderTest gives each test instance its own
 * temporary folder and an AetherHelper built with a null callback. LoopbackServer serves HTTP on a
 * free loopback port and hands each request to the caller's handler on the thread pool.
 * RemoteCallbacks implements IAetherCallbacks through a RealProxy that records every call and
 * returns fixed values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Threading;
using AetherServiceLib;
using Xunit;

// AetherHelper keeps its callback in a static field, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AetherHelperLib.Tests
{
    /// <summary>A fresh folder per test, and an AetherHelper with no callback (every path is on this computer).</summary>
    public abstract class TempFolderTest : IDisposable
    {
        /// <summary>
        /// The random name gives each instance its own folder, so files left by an earlier run or
        /// another test do not collide.
        /// </summary>
        protected readonly string dir_ = Path.Combine(Path.GetTempPath(), "aetherhelper_" + Path.GetRandomFileName());
        protected readonly AetherHelper helper_ = new AetherHelper(null);

        protected TempFolderTest()
        {
            Directory.CreateDirectory(dir_);
        }

        protected string PathOf(string name)
        {
            return Path.Combine(dir_, name);
        }

        /// <summary>
        /// Creates the parent folders first, so names with subfolders work as well as plain names.
        /// </summary>
        protected string Write(string name, string text)
        {
            string path = PathOf(name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            // Built only for the constructor's effect and then thrown away, so the following test
            // again begins from a helper made with a null callback.
            new AetherHelper(null);
            // Deletes recursively; this throws if a test left a file open inside the folder.
            Directory.Delete(dir_, true);
        }
    }

    /// <summary>An HTTP server on 127.0.0.1 and a free port; each request goes to the handler on its own thread.</summary>
    public sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener listener_ = new HttpListener();
        public readonly string Url;

        public LoopbackServer(Action<HttpListenerContext> handler)
        {
            // Binding port 0 lets the system choose a free port. The port is read back, then the
            // probe is stopped so HttpListener can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // HttpListener prefixes must end with "/", and the tests build request URLs by
            // appending a path to this value.
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener_.Prefixes.Add(Url);
            listener_.Start();
            // A background thread, so the accept loop never keeps the test process alive.
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    // GetContext throws once Dispose closes the listener, and that exception is
                    // what ends the loop.
                    try { context = listener_.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        // Handler exceptions are swallowed. Closing the response in finally sends
                        // whatever status and body the handler set, including a bare status when
                        // it returns early.
                        try { handler(context); }
                        catch (Exception) { }
                        finally { try { context.Response.Close(); } catch (Exception) { } }
                    });
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Sets the content length before the first write, so the body is sent with a fixed length.
        /// </summary>
        public static void Reply(HttpListenerContext context, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        public void Dispose()
        {
            listener_.Close();
        }
    }

    /// <summary>The IAetherCallbacks of a client on another computer: records each call, answers 42, "remote &lt;path&gt;" or true.</summary>
    public sealed class RemoteCallbacks : RealProxy
    {
        public readonly List<string> Calls = new List<string>();

        public RemoteCallbacks() : base(typeof(IAetherCallbacks)) { }

        public override IMessage Invoke(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            Type type = ((MethodInfo)call.MethodBase).ReturnType;
            // Arguments of type List<string> are left out of the record, so an entry reads as the
            // method name with its other inputs joined by commas, e.g. Foo(a,1).
            Calls.Add(call.MethodName + "(" + string.Join(",", call.InArgs.Where(a => !(a is List<string>))) + ")");
            // Methods returning string get "remote " followed by their first argument, bool
            // methods get true, and other primitive types get 42 converted to that type. Anything
            // else, void included, gets null.
            object result = type == typeof(string) ? "remote " + call.InArgs[0]
                : type == typeof(bool) ? (object)true
                : type.IsPrimitive ? Convert.ChangeType(42, type) : null;
            // Passes call.Args back unchanged, so out and ref parameters keep the values the
            // caller supplied.
            return new ReturnMessage(result, call.Args, call.ArgCount, call.LogicalCallContext, call);
        }
    }
}
