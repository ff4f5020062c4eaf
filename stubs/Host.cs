// Stand-in for the home-automation server's logic engine (the host, not served by any registry):
// one context per node with its type, persistence and scheduler services. Only what a host
// needs to create and drive a node: a store in a file, timers, and one lock per node.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LogicModule.Nodes.Helpers;
using LogicModule.ObjectModel;
using LogicModule.ObjectModel.TypeSystem;

namespace LogicModule.Host
{
    public class NodeContext : INodeContext
    {
        private readonly TypeService _types = new TypeService();
        private readonly object[] _services;

        /// <param name="storeFile">The node's persistent store; a restart on the same file keeps its values.</param>
        public NodeContext(string storeFile)
        {
            _services = new object[] { _types, new FilePersistenceService(storeFile), new TimerSchedulerService(SyncRoot) };
        }

        /// <summary>Taken around Execute() and every scheduler callback, so they never run at once.</summary>
        public object SyncRoot { get; } = new object();

        public T GetService<T>() where T : class
        {
            return _services.OfType<T>().FirstOrDefault();
        }

        /// <summary>Runs the node once, as the host does after writing inputs, then clears WasSet.</summary>
        public void Execute(LogicNodeBase node)
        {
            lock (SyncRoot)
            {
                node.Execute();
                _types.ClearWasSet();
            }
        }
    }

    internal class TypeService : ITypeService
    {
        private readonly List<ValueObject> _created = new List<ValueObject>();

        public DoubleValueObject CreateDouble(string type, string name)
        {
            return Add(new DoubleValueObject());
        }

        public DoubleValueObject CreateDouble(string type, string name, double defaultValue)
        {
            DoubleValueObject value = Add(new DoubleValueObject());
            value.SetDefault(defaultValue);
            return value;
        }

        public BoolValueObject CreateBool(string type, string name, bool defaultValue)
        {
            BoolValueObject value = Add(new BoolValueObject());
            value.SetDefault(defaultValue);
            return value;
        }

        public StringValueObject CreateString(string type, string name, string defaultValue)
        {
            StringValueObject value = Add(new StringValueObject());
            value.SetDefault(defaultValue);
            return value;
        }

        public EnumValueObject CreateEnum(string type, string name, string[] values, string defaultValue)
        {
            return Add(new EnumValueObject(values, defaultValue));
        }

        public void ClearWasSet()
        {
            foreach (ValueObject value in _created)
            {
                value.WasSet = false;
            }
        }

        private T Add<T>(T value) where T : ValueObject
        {
            _created.Add(value);
            return value;
        }
    }

    /// <summary>A store of one "key=value" line per entry.</summary>
    internal class FilePersistenceService : IPersistenceService
    {
        private readonly string _path;

        public FilePersistenceService(string path)
        {
            _path = path;
        }

        public string GetValue(LogicNodeBase node, string key)
        {
            string value;
            return Read().TryGetValue(key, out value) ? value : null;
        }

        public void SetValue(LogicNodeBase node, string key, string value)
        {
            Dictionary<string, string> entries = Read();
            entries[key] = value;
            try
            {
                File.WriteAllLines(_path, entries.Select(entry => entry.Key + "=" + entry.Value));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw Unreachable(e);
            }
        }

        private Dictionary<string, string> Read()
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(_path);
            }
            catch (FileNotFoundException)
            {
                // A new store holds nothing yet.
                lines = new string[0];
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw Unreachable(e);
            }
            Dictionary<string, string> entries = new Dictionary<string, string>();
            foreach (string line in lines)
            {
                int split = line.IndexOf('=');
                if (split > 0)
                {
                    entries[line.Substring(0, split)] = line.Substring(split + 1);
                }
            }
            return entries;
        }

        private CommunicationException Unreachable(Exception e)
        {
            return new CommunicationException("Store " + _path + ": " + e.Message, e);
        }
    }

    /// <summary>Runs each action once after its delay on a timer, under the node's lock.</summary>
    internal class TimerSchedulerService : ISchedulerService
    {
        private readonly object _sync;
        private readonly HashSet<Timer> _pending = new HashSet<Timer>();

        public TimerSchedulerService(object sync)
        {
            _sync = sync;
        }

        public void InvokeIn(TimeSpan delay, Action action)
        {
            Timer timer = null;
            timer = new Timer(state =>
            {
                lock (_pending)
                {
                    _pending.Remove(timer);
                }
                timer.Dispose();
                lock (_sync)
                {
                    action();
                }
            });
            // The timer is held until it fires, so that it is not collected before.
            lock (_pending)
            {
                _pending.Add(timer);
            }
            timer.Change(delay, Timeout.InfiniteTimeSpan);
        }
    }
}
