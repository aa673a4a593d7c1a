// Stand-in for the game framework's save system (ElleLia.Core.Save): register definitions, the
// elements database, the save file definition, and SaveController, which writes and reads save
// files as JSON (Newtonsoft.Json) on a background thread and hands results back in Tick.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElleLia.Core.Save.Data;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ElleLia.Core.Save.Data
{
    public class TypeInspectorValue
    {
        public virtual object Value => null;
    }

    public class TypeInspectorValue<T> : TypeInspectorValue
    {
        private readonly T _value;

        public TypeInspectorValue(T p_value) => _value = p_value;

        public override object Value => _value;
    }

    /// <summary>No default: a slot never written reads as its type's default.</summary>
    public class NoneTypeInspectorValue : TypeInspectorValue
    {
    }

    public abstract class SaveElementTypeDefinitionSO : ScriptableObject
    {
        public abstract Type Type { get; }
        public abstract TypeInspectorValue InspectorValue { get; }
    }

    /// <summary>A plain .NET type, named by its type name.</summary>
    public class PlainSaveTypeSO : SaveElementTypeDefinitionSO
    {
        [SerializeField] private string _typeName;

        public override Type Type => Type.GetType(_typeName, true);
        public override TypeInspectorValue InspectorValue => new NoneTypeInspectorValue();
    }

    /// <summary>The layout of a register: one element type a slot.</summary>
    public class SaveRegisterDefinitionSO : ScriptableObject
    {
        [SerializeField] private List<SaveElementTypeDefinitionSO> _elements = new List<SaveElementTypeDefinitionSO>();

        public IReadOnlyList<SaveElementTypeDefinitionSO> Elements => _elements;
    }

    public class SaveElementsDatabaseSO : ScriptableObject, ISerializationCallbackReceiver
    {
        [Serializable]
        private class Entry
        {
            public string Guid;
            public SaveRegisterDefinitionSO Register;
        }

        [SerializeField] private List<Entry> _registers = new List<Entry>();

        public Dictionary<Guid, SaveRegisterDefinitionSO> GuidToRegister { get; } = new Dictionary<Guid, SaveRegisterDefinitionSO>();
        public Dictionary<SaveRegisterDefinitionSO, Guid> RegisterToGuid { get; } = new Dictionary<SaveRegisterDefinitionSO, Guid>();

        public void OnBeforeSerialize()
        {
        }

        public void OnAfterDeserialize()
        {
            GuidToRegister.Clear();
            RegisterToGuid.Clear();
            foreach (var entry in _registers)
            {
                GuidToRegister[new Guid(entry.Guid)] = entry.Register;
                RegisterToGuid[entry.Register] = new Guid(entry.Guid);
            }
        }
    }

    /// <summary>Where save files live (a folder under Application.persistentDataPath) and their versions.</summary>
    public class SaveFileDefinitionSO : ScriptableObject
    {
        [SerializeField] private string _folder;
        [SerializeField] private string _extension;
        [SerializeField] private int _version;
        [SerializeField] private int _oldestUpgradableVersion;

        public string Folder => Path.Combine(Application.persistentDataPath, _folder);
        public int Version => _version;
        public int OldestUpgradableVersion => _oldestUpgradableVersion;

        public string PathOf(string p_name) => Path.Combine(Folder, p_name + "." + _extension);

        public IEnumerable<string> FileNames() => Directory.Exists(Folder)
            ? Directory.GetFiles(Folder, "*." + _extension).Select(Path.GetFileNameWithoutExtension)
            : Enumerable.Empty<string>();
    }

    /// <summary>Names one top-level register of a save file.</summary>
    public class SaveContainerElementRef
    {
        public SaveContainerElementRef(string p_name, SaveRegisterDefinitionSO p_definition)
        {
            Name = p_name;
            Definition = p_definition;
        }

        public string Name { get; }
        public SaveRegisterDefinitionSO Definition { get; }
    }

    public class SaveContainerElementRefSO : ScriptableObject
    {
        [SerializeField] private SaveRegisterDefinitionSO _definition;
        private SaveContainerElementRef _ref;

        /// <summary>Always the same object, so subscriptions made with it can be undone with it.</summary>
        public static implicit operator SaveContainerElementRef(SaveContainerElementRefSO p_so) =>
            p_so == null ? null : p_so._ref ??= new SaveContainerElementRef(p_so.name, p_so._definition);
    }
}

namespace ElleLia.Core.Save.Logic
{
    public enum SaveFileStatus
    {
        Good,
        Obsolete,
        Upgradable,
        Error
    }

    public interface ISavableObjectManager
    {
        bool CanSaveObject { get; }
        string SaveRegisterID { get; }
        bool NeedObjectToBeSave();
        void Save(ISaveRegisterController p_register);
        void Load(ILoadRegisterController p_register);
    }

    public interface ISaveRegisterController
    {
        string SaveFileFilename { get; }
        void SetValue<T>(int p_index, T p_value);
        void RemoveAllRuntimeElements();
        Guid CreateRuntimeRegister(SaveRegisterDefinitionSO p_definition);
        Guid CreateRuntimeRegister(string p_id);
        void SubscribeRuntimeRegisterSaveCallback(Guid p_register, SaveController.SaveCallback p_callback);
    }

    public interface ILoadRegisterController
    {
        string SaveFileFilename { get; }
        SaveRegisterDefinitionSO Definition { get; }
        T GetValue<T>(int p_index);
        void SubscribeRuntimeRegisterLoadCallback(Guid p_register, SaveController.LoadCallback p_callback);
        void SubscribeRuntimeRegisterLoadCallback(SaveController.LoadCallback p_callback);
    }

    /// <summary>One register: its slot values and the runtime registers made under it.</summary>
    internal class Register : ISaveRegisterController, ILoadRegisterController
    {
        private readonly SaveElementsDatabaseSO _database;
        private readonly Dictionary<int, JToken> _values = new Dictionary<int, JToken>();
        private readonly List<Register> _runtime = new List<Register>();
        private readonly Dictionary<Guid, List<SaveController.SaveCallback>> _saveCallbacks = new Dictionary<Guid, List<SaveController.SaveCallback>>();
        private readonly Dictionary<Guid, List<SaveController.LoadCallback>> _loadCallbacks = new Dictionary<Guid, List<SaveController.LoadCallback>>();
        private readonly List<SaveController.LoadCallback> _loadAllCallbacks = new List<SaveController.LoadCallback>();
        private Guid _guid;

        public Register(SaveElementsDatabaseSO p_database, SaveRegisterDefinitionSO p_definition)
        {
            _database = p_database;
            Definition = p_definition;
        }

        public string SaveFileFilename { get; set; }
        public SaveRegisterDefinitionSO Definition { get; set; }

        public void SetValue<T>(int p_index, T p_value) =>
            _values[p_index] = p_value == null ? JValue.CreateNull() : JToken.FromObject(p_value);

        /// <summary>A slot never written reads as its type's inspector value.</summary>
        public T GetValue<T>(int p_index)
        {
            var type = Definition.Elements[p_index];
            if (!_values.TryGetValue(p_index, out var token))
            {
                return type.InspectorValue.Value is T value ? value : default;
            }

            return (T)token.ToObject(type.Type);
        }

        public void RemoveAllRuntimeElements()
        {
            _runtime.Clear();
            _saveCallbacks.Clear();
        }

        public Guid CreateRuntimeRegister(SaveRegisterDefinitionSO p_definition)
        {
            var register = new Register(_database, p_definition) { _guid = Guid.NewGuid() };
            _runtime.Add(register);
            return register._guid;
        }

        public Guid CreateRuntimeRegister(string p_id) => CreateRuntimeRegister(_database.GuidToRegister[new Guid(p_id)]);

        public void SubscribeRuntimeRegisterSaveCallback(Guid p_register, SaveController.SaveCallback p_callback) =>
            Add(_saveCallbacks, p_register, p_callback);

        public void SubscribeRuntimeRegisterLoadCallback(Guid p_register, SaveController.LoadCallback p_callback) =>
            Add(_loadCallbacks, p_register, p_callback);

        public void SubscribeRuntimeRegisterLoadCallback(SaveController.LoadCallback p_callback) =>
            _loadAllCallbacks.Add(p_callback);

        private static void Add<T>(Dictionary<Guid, List<T>> p_callbacks, Guid p_register, T p_callback)
        {
            if (!p_callbacks.TryGetValue(p_register, out var list)) p_callbacks[p_register] = list = new List<T>();
            list.Add(p_callback);
        }

        /// <summary>Runs the save callbacks of the runtime registers, depth first.</summary>
        public void SaveRuntime(string p_filename)
        {
            foreach (var register in _runtime.ToList())
            {
                register.SaveFileFilename = p_filename;
                foreach (var callback in _saveCallbacks.GetValueOrDefault(register._guid)?.ToList() ?? new List<SaveController.SaveCallback>())
                {
                    callback(register);
                }

                register.SaveRuntime(p_filename);
            }
        }

        /// <summary>Runs the load callbacks subscribed for the runtime registers, depth first.</summary>
        public void LoadRuntime()
        {
            foreach (var register in _runtime)
            {
                foreach (var callback in (_loadCallbacks.GetValueOrDefault(register._guid) ?? new List<SaveController.LoadCallback>()).Concat(_loadAllCallbacks).ToList())
                {
                    callback(register);
                }

                register.LoadRuntime();
            }
        }

        public JObject Write() => new JObject
        {
            ["guid"] = _guid,
            ["definition"] = _database.RegisterToGuid.TryGetValue(Definition, out var id) ? id : Guid.Empty,
            ["values"] = new JObject(_values.Select(x => new JProperty(x.Key.ToString(), x.Value))),
            ["runtime"] = new JArray(_runtime.Select(x => x.Write()))
        };

        public static Register Read(JObject p_json, SaveElementsDatabaseSO p_database, string p_filename)
        {
            var register = new Register(p_database, p_database.GuidToRegister.GetValueOrDefault((Guid)p_json["definition"]))
            {
                _guid = (Guid)p_json["guid"],
                SaveFileFilename = p_filename
            };
            foreach (var value in (JObject)p_json["values"])
            {
                register._values[int.Parse(value.Key)] = value.Value;
            }

            register._runtime.AddRange(p_json["runtime"].Select(x => Read((JObject)x, p_database, p_filename)));
            return register;
        }
    }

    public class SaveController
    {
        public delegate void SaveCallback(ISaveRegisterController p_register);

        public delegate void LoadCallback(ILoadRegisterController p_register);

        public class CallbackArgs
        {
            /// <summary>Load only: on the main thread, before the load callbacks.</summary>
            public Action BeforeLoadCallback;
            /// <summary>On the main thread, when the operation succeeded.</summary>
            public Action SuccessCallback;
            /// <summary>On the main thread, when the operation failed.</summary>
            public Action FailedCallback;
            /// <summary>On the main thread, after SuccessCallback; never after a failure.</summary>
            public Action DelayedCallback;
            /// <summary>
            /// After success only: for a save, on the background thread once the file is written;
            /// for a load, on the main thread, last.
            /// </summary>
            public Action FinishCallback;
        }

        private readonly SaveFileDefinitionSO _definition;
        private readonly SaveElementsDatabaseSO _database;
        private readonly List<(SaveContainerElementRef Ref, SaveCallback Save, LoadCallback Load)> _callbacks = new List<(SaveContainerElementRef, SaveCallback, LoadCallback)>();
        private readonly Dictionary<SaveContainerElementRef, Register> _saveRegisters = new Dictionary<SaveContainerElementRef, Register>();
        private readonly HashSet<string> _reserved = new HashSet<string>();
        private readonly ConcurrentQueue<Action> _results = new ConcurrentQueue<Action>();
        private List<string> _onDisk = new List<string>();
        private Task _worker = Task.CompletedTask;
        private int _working;

        public SaveController(SaveFileDefinitionSO p_definition, SaveElementsDatabaseSO p_database)
        {
            _definition = p_definition;
            _database = p_database;
            RescanForFileInstances();
        }

        /// <summary>The instances on disk, found by the last rescan, and those reserved.</summary>
        public List<string> FileInstanceNames => _onDisk.Union(_reserved).ToList();

        /// <summary>A reserved name stays until its file is found on disk.</summary>
        public void RescanForFileInstances()
        {
            _onDisk = _definition.FileNames().ToList();
            _reserved.ExceptWith(_onDisk);
        }

        /// <summary>Reserves a name for a file that is not written yet.</summary>
        public void CreateFileInstance(string p_name) => _reserved.Add(p_name);

        public void RemoveFileInstance(string p_name)
        {
            _reserved.Remove(p_name);
            _onDisk.Remove(p_name);
            if (File.Exists(_definition.PathOf(p_name))) File.Delete(_definition.PathOf(p_name));
        }

        public string GetUniqueFileName(string p_name)
        {
            var name = p_name;
            for (var i = 1; FileInstanceNames.Contains(name) || File.Exists(_definition.PathOf(name)); i++)
            {
                name = p_name + "_" + i;
            }

            return name;
        }

        public void SubscribeCallbacks(SaveContainerElementRef p_ref, SaveCallback p_save, LoadCallback p_load) =>
            _callbacks.Add((p_ref, p_save, p_load));

        public void UnsubscribeCallbacks(SaveContainerElementRef p_ref, SaveCallback p_save, LoadCallback p_load) =>
            _callbacks.Remove((p_ref, p_save, p_load));

        public bool IsWorkingInBackground() => Volatile.Read(ref _working) > 0;

        /// <summary>Hands the results of background work to their callbacks, on the main thread.</summary>
        public void Tick()
        {
            while (_results.TryDequeue(out var result))
            {
                result();
            }
        }

        /// <summary>
        /// Runs every subscribed save callback, then those of the runtime registers they made, and
        /// writes the file on a background thread.
        /// </summary>
        public void SaveFileInstance(string p_name, CallbackArgs p_args = null)
        {
            var args = p_args ?? new CallbackArgs();
            string json;
            try
            {
                var subscribed = _callbacks.Where(x => x.Save != null).ToList();
                foreach (var (reference, save, _) in subscribed)
                {
                    if (!_saveRegisters.ContainsKey(reference)) _saveRegisters[reference] = new Register(_database, reference.Definition);
                    _saveRegisters[reference].SaveFileFilename = p_name;
                    save(_saveRegisters[reference]);
                }

                var references = subscribed.Select(x => x.Ref).Distinct().ToList();
                references.ForEach(x => _saveRegisters[x].SaveRuntime(p_name));
                json = new JObject
                {
                    ["version"] = _definition.Version,
                    ["registers"] = new JObject(references.Select(x => new JProperty(x.Name, _saveRegisters[x].Write())))
                }.ToString();
            }
            catch (Exception exception)
            {
                Debug.LogError($"Saving {p_name} failed: {exception}");
                if (args.FailedCallback != null) _results.Enqueue(args.FailedCallback);
                return;
            }

            RunInBackground(() =>
            {
                Write(p_name, json);
                args.FinishCallback?.Invoke();
                return args.SuccessCallback + args.DelayedCallback;
            }, args.FailedCallback);
        }

        /// <summary>
        /// Reads the file in the background, then on the main thread runs the subscribed load
        /// callbacks and the runtime-register callbacks they subscribed.
        /// </summary>
        public void LoadFileInstance(string p_name, CallbackArgs p_args = null)
        {
            var args = p_args ?? new CallbackArgs();
            RunInBackground(() =>
            {
                var registers = ((JObject)Read(p_name)["registers"]).Properties()
                    .ToDictionary(x => x.Name, x => Register.Read((JObject)x.Value, _database, p_name));
                return () => Load(registers, args);
            }, args.FailedCallback);
        }

        private void Load(Dictionary<string, Register> p_registers, CallbackArgs p_args)
        {
            try
            {
                p_args.BeforeLoadCallback?.Invoke();
                var loaded = new List<Register>();
                foreach (var (reference, _, load) in _callbacks.Where(x => x.Load != null).ToList())
                {
                    if (!p_registers.TryGetValue(reference.Name, out var register)) continue;

                    register.Definition = reference.Definition;
                    load(register);
                    if (!loaded.Contains(register)) loaded.Add(register);
                }

                loaded.ForEach(x => x.LoadRuntime());
            }
            catch (Exception exception)
            {
                Debug.LogError($"Loading failed: {exception}");
                p_args.FailedCallback?.Invoke();
                return;
            }

            p_args.SuccessCallback?.Invoke();
            p_args.DelayedCallback?.Invoke();
            p_args.FinishCallback?.Invoke();
        }

        public void IsFileInstanceUpToDate(string p_name, Action<SaveFileStatus> p_callback)
        {
            RunInBackground(() =>
            {
                SaveFileStatus status;
                try
                {
                    var version = (int)Read(p_name)["version"];
                    status = version == _definition.Version ? SaveFileStatus.Good
                        : version >= _definition.OldestUpgradableVersion ? SaveFileStatus.Upgradable
                        : SaveFileStatus.Obsolete;
                }
                catch (Exception)
                {
                    status = SaveFileStatus.Error;
                }

                return () => p_callback(status);
            }, null);
        }

        /// <summary>Rewrites the file at the current version, its data kept.</summary>
        public void UpgradeFileInstance(string p_name, Action p_callback)
        {
            RunInBackground(() =>
            {
                var file = Read(p_name);
                file["version"] = _definition.Version;
                Write(p_name, file.ToString());
                return p_callback;
            }, null);
        }

        private JObject Read(string p_name) => JObject.Parse(File.ReadAllText(_definition.PathOf(p_name)));

        /// <summary>Written beside the file and moved over it, so a reader never sees half a file.</summary>
        private void Write(string p_name, string p_json)
        {
            Directory.CreateDirectory(_definition.Folder);
            var temporary = _definition.PathOf(p_name) + ".tmp";
            File.WriteAllText(temporary, p_json);
            File.Move(temporary, _definition.PathOf(p_name), true);
        }

        /// <summary>Background work runs in order, one piece at a time; its result waits for Tick.</summary>
        private void RunInBackground(Func<Action> p_work, Action p_failed)
        {
            Interlocked.Increment(ref _working);
            _worker = _worker.ContinueWith(_ =>
            {
                Action result;
                try
                {
                    result = p_work();
                }
                catch (Exception exception)
                {
                    Debug.LogError(exception.Message);
                    result = p_failed;
                }

                if (result != null) _results.Enqueue(result);
                Interlocked.Decrement(ref _working);
            }, TaskScheduler.Default);
        }
    }
}
