/*
 * Keeps one running instance per id by hosting a WCF service on a named pipe whose address is
 * built from that id. The first process to open the host goes on running. A later process fails to
 * open it, sends its command-line arguments to the first process over the same pipe, and gets
 * false back from TryClaimSingleInstance. In the first process, the service raises the registered
 * startup handlers on the UI thread with the forwarded arguments. Handlers live in one shared
 * delegate that AddStartupHandler and RemoveStartupHandler update without locks.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Windows;

public static partial class SingleInstance
{
    /// <summary>
    /// Combined multicast delegate that the service reads on each forwarded start; it is null while
    /// no handler is registered.
    /// </summary>
    private static StartupEventHandler startupHandler;

    public static void AddStartupHandler(StartupEventHandler handler)
    {
        StartupEventHandler current;
        StartupEventHandler updated;
        // Lock-free update: the new delegate is built from a snapshot and stored only if no other
        // thread changed the field in between; otherwise the loop retries with the newer value.
        do
        {
            current = startupHandler;
            updated = (StartupEventHandler)Delegate.Combine(current, handler);
        } while (Interlocked.CompareExchange(ref startupHandler, updated, current) != current);
    }

    public static void RemoveStartupHandler(StartupEventHandler handler)
    {
        StartupEventHandler current;
        StartupEventHandler updated;
        do
        {
            current = startupHandler;
            // Delegate.Remove drops the last matching occurrence; removing a handler that was
            // never added leaves the delegate unchanged.
            updated = (StartupEventHandler)Delegate.Remove(current, handler);
        } while (Interlocked.CompareExchange(ref startupHandler, updated, current) != current);
    }

    public static bool TryClaimSingleInstance(Guid id)
    {
        // Any failure to open the host counts as another instance already running, not only a pipe
        // that is already taken.
        if (!TryOpenHost(id))
        {
            SendArgumentsToMainInstance(id);
            return false;
        }

        return true;
    }

    private static bool TryOpenHost(Guid id)
    {
        try
        {
            var host    = new ServiceHost(typeof(SingleInstanceService));
            var binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
            host.AddServiceEndpoint(typeof(ISingleInstanceContract),
                                    binding,
                                    GetPipeAddress(id));
            host.Open();
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void SendArgumentsToMainInstance(Guid id)
    {
        var binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
        var address = new EndpointAddress(GetPipeAddress(id));
        using (var factory = new ChannelFactory<ISingleInstanceContract>(binding, address))
        {
            // Forwards this process's full command line, whose first element is the executable
            // path; the channel is used for one call and the factory is disposed afterwards.
            factory.CreateChannel().NotifyMainInstance(Environment.GetCommandLineArgs());
        }
    }

    /// <summary>
    /// The id is formatted into the address pattern, so each id gets its own pipe and both
    /// processes must pass the same id.
    /// </summary>
    private static string GetPipeAddress(Guid id) { return string.Format(CultureInfo.CurrentCulture, StringDecoder.GetString(-694647284), id); }

    private sealed partial class SingleInstanceService : ISingleInstanceContract
    {
        public SingleInstanceService() {}

        /// <summary>
        /// Runs in the first instance when a later start forwards its command line: the startup
        /// handlers are raised on the UI thread with those arguments.
        /// </summary>
        public void NotifyMainInstance(string[] args)
        {
            // A snapshot of the shared delegate, so a concurrent Add or Remove cannot change it
            // between the null check and the dispatch.
            StartupEventHandler handler = startupHandler;
            if (handler == null)
                return;
            // The args object is made through a non-public constructor, and its private _args
            // field is set by reflection. This depends on that field name: if it is missing,
            // GetField returns null and SetValue throws.
            var e = (StartupEventArgs)Activator.CreateInstance(typeof(StartupEventArgs), true);
            typeof(StartupEventArgs).GetField("_args", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(e, args);
            // BeginInvoke queues the handlers on the UI thread and returns, so the calling process
            // is not held up while they run; the sender passed to them is Application.Current.
            Application.Current.Dispatcher.BeginInvoke(handler, Application.Current, e);
        }
    }

    /// <summary>
    /// Explicit contract and operation names fix what goes over the pipe, so both processes match
    /// on these strings rather than on the C# names.
    /// </summary>
    [ServiceContract(Name = "ISingleInstance")]
    private interface ISingleInstanceContract
    {
        [OperationContract(Name = "NotifyMainInstance")]
        void NotifyMainInstance(string[] args);
    }
}
