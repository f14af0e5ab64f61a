// Stand-in for FiveM's script runtime (CitizenFX.Core): BaseScript with its events, ticks, exports and Delay,
// run on one thread by a virtual game clock and a frame loop that stubs/Host drives through Runtime.
namespace CitizenFX.Core
{
    using System;
    using System.Collections.Generic;
    using System.Dynamic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;

    public delegate object CallbackDelegate(params object[] args);

    [AttributeUsage(AttributeTargets.Parameter)]
    public class FromSourceAttribute : Attribute { }

    public class EventHandlerEntry
    {
        internal readonly List<Delegate> Handlers = new List<Delegate>();

        public static EventHandlerEntry operator +(EventHandlerEntry entry, Delegate handler)
        {
            entry.Handlers.Add(handler);
            return entry;
        }
    }

    public class EventHandlerDictionary : Dictionary<string, EventHandlerEntry>
    {
        public new EventHandlerEntry this[string eventName]
        {
            get => TryGetValue(eventName, out var entry) ? entry : base[eventName] = new EventHandlerEntry();
            set => base[eventName] = value;
        }
    }

    public class ExportDictionary
    {
        internal readonly Dictionary<string, Delegate> Own = new Dictionary<string, Delegate>();

        public void Add(string name, Delegate method) => Own[name] = method;

        public dynamic this[string resourceName] => new ResourceExports(resourceName);

        class ResourceExports : DynamicObject
        {
            readonly string resource;

            public ResourceExports(string resource) { this.resource = resource; }

            public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
            {
                result = Runtime.CallExport(resource, binder.Name, args);
                return true;
            }
        }
    }

    public abstract class BaseScript
    {
        internal readonly List<Func<Task>> Ticks = new List<Func<Task>>();
        internal string Resource;
        internal bool IsServer;

        protected internal EventHandlerDictionary EventHandlers { get; } = new EventHandlerDictionary();
        protected internal ExportDictionary Exports { get; } = new ExportDictionary();

        protected event Func<Task> Tick
        {
            add => Ticks.Add(value);
            remove => Ticks.Remove(value);
        }

        /// <summary>
        /// Completes only when Runtime.Frame moves the virtual clock past the due time, not after
        /// real milliseconds; Delay(0) resumes on the next frame.
        /// </summary>
        public static Task Delay(int msecs) => Runtime.Delay(msecs);

        public static void TriggerEvent(string eventName, params object[] args) => Runtime.Raise(false, eventName, args);

        /// <summary>
        /// Delivers the event to server scripts in this same process, with Game.Player as the
        /// [FromSource] player, instead of sending it over the network.
        /// </summary>
        public static void TriggerServerEvent(string eventName, params object[] args) => Runtime.Send(true, eventName, args, Game.Player);

        public static void TriggerClientEvent(string eventName, params object[] args) => Runtime.Send(false, eventName, args);
    }

    // Not part of FiveM's API: what stubs/Host uses to start scripts, let game time pass and see the world.
    public static class Runtime
    {
        public const int FrameTime = 10;
        public const int PlayerPedHandle = 1;
        public static int GameTime;
        public static string ResourceFolder = ".";
        public static Random Random = new Random();
        public static int PressedControl = -1;
        public static Action<string, object[]> ClientEventRaised; // other client script runtimes (the host's Lua)
        public static readonly Dictionary<int, EntityState> Entities = new Dictionary<int, EntityState>
        {
            [PlayerPedHandle] = new EntityState { Model = "mp_m_freemode_01" },
        };
        public static readonly HashSet<string> NuiCallbacks = new HashSet<string>();
        internal static readonly Dictionary<int, string> ModelNames = new Dictionary<int, string>();
        internal static string TextShown, TextShownBefore;
        static readonly List<BaseScript> scripts = new List<BaseScript>();
        static readonly List<(int due, TaskCompletionSource<bool> done)> delays = new List<(int, TaskCompletionSource<bool>)>();
        static readonly Dictionary<Func<Task>, Task> running = new Dictionary<Func<Task>, Task>();
        static readonly Queue<Action> posted = new Queue<Action>();

        // Every await in a script comes back on this one thread, in the frame loop.
        static Runtime() => SynchronizationContext.SetSynchronizationContext(new FrameContext());

        class FrameContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => posted.Enqueue(() => d(state));
        }

        public static void Start(BaseScript script, string resource, bool server)
        {
            script.Resource = resource;
            script.IsServer = server;
            scripts.Add(script);
        }

        public static void Print(string line) => Console.WriteLine(line);

        public static void Run(int msecs)
        {
            for (int end = GameTime + msecs; GameTime < end;) Frame();
        }

        public static void Frame()
        {
            GameTime += FrameTime;
            var due = delays.Where(d => d.due <= GameTime).ToList();
            delays.RemoveAll(d => d.due <= GameTime);
            due.ForEach(d => d.done.SetResult(true));
            Drain();
            foreach (var tick in scripts.SelectMany(s => s.Ticks).ToList())
            {
                if (running.TryGetValue(tick, out var task) && !task.IsCompleted) continue;
                if (task?.IsFaulted == true) Print($"Error in tick {tick.Method.Name}: {task.Exception.InnerException.Message}");
                Guard($"tick {tick.Method.Name}", () => running[tick] = tick());
            }
            Drain();
            TextShownBefore = TextShown;
            TextShown = null;
            PressedControl = -1;
        }

        internal static Task Delay(int msecs)
        {
            var done = new TaskCompletionSource<bool>();
            delays.Add((GameTime + msecs, done));
            return done.Task;
        }

        // Network events arrive on the next run of the loop; local events are raised at once.
        internal static void Send(bool server, string eventName, object[] args, Player source = null) =>
            posted.Enqueue(() => Raise(server, eventName, args, source));

        internal static void Raise(bool server, string eventName, object[] args, Player source = null)
        {
            foreach (var script in scripts.Where(s => s.IsServer == server).ToList())
            {
                if (!script.EventHandlers.TryGetValue(eventName, out var entry)) continue;
                foreach (var handler in entry.Handlers.ToList())
                    Guard($"event {eventName}", () => handler.DynamicInvoke(Arguments(handler.Method, args, source)));
            }
            if (!server) Guard($"event {eventName}", () => ClientEventRaised?.Invoke(eventName, args));
        }

        public static object CallExport(string resource, string name, object[] args)
        {
            var method = scripts.Where(s => s.Resource == resource && s.Exports.Own.ContainsKey(name)).Select(s => s.Exports.Own[name]).FirstOrDefault()
                ?? throw new InvalidOperationException($"No such export {name} in resource {resource}.");
            return method.DynamicInvoke(Arguments(method.Method, args, null));
        }

        // Arguments are converted to the handler's parameter types; a [FromSource] parameter gets the player.
        static object[] Arguments(MethodInfo method, object[] args, Player source)
        {
            var parameters = method.GetParameters();
            var values = new object[parameters.Length];
            for (int i = 0, next = 0; i < parameters.Length; i++)
            {
                var type = parameters[i].ParameterType;
                if (parameters[i].IsDefined(typeof(FromSourceAttribute))) values[i] = source;
                else if (next >= args.Length) values[i] = parameters[i].DefaultValue;
                else if (args[next] is IConvertible && !type.IsInstanceOfType(args[next])) values[i] = Convert.ChangeType(args[next++], type, CultureInfo.InvariantCulture);
                else values[i] = args[next++];
            }
            return values;
        }

        static void Drain()
        {
            while (posted.Count > 0) Guard("script", posted.Dequeue());
        }

        static void Guard(string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Print($"Error in {what}: {(e is TargetInvocationException ? e.InnerException : e).Message}");
            }
        }
    }
}
