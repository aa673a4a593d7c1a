// Stand-in for the game framework's architecture (ElleLia.Core.Architecture): project, scene and
// object containers holding logic managers, and the installers that build object containers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ElleLia.Core.Architecture.Logic;
using ElleLia.Core.Identification.Logic;
using ElleLia.Core.Save.Logic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ElleLia.Core.Architecture.Data
{
    public interface IElementContainer
    {
        IReadOnlyList<object> Elements { get; }
        void AddElement(object p_element);
        T GetElement<T>(bool p_required = true);
        T[] GetElements<T>(bool p_required = true);
    }

    public interface IProjectContainer : IElementContainer
    {
        void ToggleTickPause(bool p_pause);
    }

    public interface ISceneContainer : IElementContainer
    {
        IProjectContainer Project { get; }
        IReadOnlyList<IObjectContainer> Objects { get; }
        GameObject InstantiatePrefab(GameObject p_prefab);
    }

    public interface IObjectContainer : IElementContainer
    {
        ISceneContainer Scene { get; }
        GameObject GameObject { get; }
    }

    /// <summary>
    /// Holds the managers. The managers declare InitializeElement, TickElement and DisposeElement as
    /// plain public methods, so they are found by name.
    /// </summary>
    public abstract class ElementContainer : IElementContainer
    {
        private readonly List<object> _elements = new List<object>();

        public IReadOnlyList<object> Elements => _elements;

        public void AddElement(object p_element) => _elements.Add(p_element);

        public T GetElement<T>(bool p_required = true)
        {
            var element = _elements.OfType<T>().FirstOrDefault();
            return element != null || !p_required ? element : throw new InvalidOperationException($"{GetType().Name} has no {typeof(T).Name}");
        }

        public T[] GetElements<T>(bool p_required = true)
        {
            var elements = _elements.OfType<T>().ToArray();
            return elements.Length > 0 || !p_required ? elements : throw new InvalidOperationException($"{GetType().Name} has no {typeof(T).Name}");
        }

        public void Initialize() => CallElements("InitializeElement");

        public virtual void Tick() => CallElements("TickElement");

        public virtual void Dispose() => CallElements("DisposeElement");

        private void CallElements(string p_method)
        {
            foreach (var element in _elements.ToList())
            {
                element.GetType().GetMethod(p_method, Type.EmptyTypes)?.Invoke(element, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
        }
    }

    public class ProjectContainer : ElementContainer, IProjectContainer
    {
        public bool TickPaused { get; private set; }

        public void ToggleTickPause(bool p_pause) => TickPaused = p_pause;

        public override void Tick()
        {
            if (!TickPaused) base.Tick();
        }
    }

    public class SceneContainer : ElementContainer, ISceneContainer
    {
        private readonly ProjectContainer _project;
        private readonly List<IObjectContainer> _objects = new List<IObjectContainer>();

        public SceneContainer(ProjectContainer p_project) => _project = p_project;

        public IProjectContainer Project => _project;
        public IReadOnlyList<IObjectContainer> Objects => _objects;

        internal void AddObject(IObjectContainer p_object) => _objects.Add(p_object);
        internal void RemoveObject(IObjectContainer p_object) => _objects.Remove(p_object);

        /// <summary>Clones the prefab and installs the clone into this scene.</summary>
        public GameObject InstantiatePrefab(GameObject p_prefab)
        {
            var clone = Object.Instantiate(p_prefab);
            clone.GetComponent<ObjectInstaller>()?.Install(this);
            return clone;
        }

        /// <summary>The project's tick pause stops the scene's element ticks too.</summary>
        public override void Tick()
        {
            if (!_project.TickPaused) base.Tick();
        }

        /// <summary>Unloads the scene: its objects are destroyed, then its managers disposed.</summary>
        public override void Dispose()
        {
            foreach (var objectContainer in _objects.ToList())
            {
                Object.Destroy(objectContainer.GameObject);
            }

            base.Dispose();
        }
    }

    public class ObjectContainer : ElementContainer, IObjectContainer
    {
        public ObjectContainer(ISceneContainer p_scene, GameObject p_gameObject)
        {
            Scene = p_scene;
            GameObject = p_gameObject;
        }

        public ISceneContainer Scene { get; }
        public GameObject GameObject { get; }
        public Guid Guid { get; private set; } = Guid.NewGuid();

        /// <summary>The database ID of the register that holds the container's Guid.</summary>
        public string SaveRegisterID => "5b0c3f3e-8f4e-4d2a-9a51-2f1c7d0e6a10";

        public void Save(ISaveRegisterController p_register) => p_register.SetValue(0, Guid);

        public void Load(ILoadRegisterController p_register) => Guid = p_register.GetValue<Guid>(0);
    }
}

namespace ElleLia.Core.Architecture.Logic
{
    using ElleLia.Core.Architecture.Data;

    public interface ILogicManager<out T> where T : IElementContainer
    {
        T Container { get; }
    }

    /// <summary>A manager adds itself to the container it is created for.</summary>
    public abstract class LogicManager<T> : ILogicManager<T> where T : IElementContainer
    {
        protected LogicManager(T p_container)
        {
            Container = p_container;
            p_container.AddElement(this);
        }

        public T Container { get; }
    }

    public abstract class ObjectContainerInstaller : MonoBehaviour
    {
        public IObjectContainer Container { get; internal set; }

        public abstract void Install();
    }

    /// <summary>Builds the container of its GameObject and tears it down when that is destroyed.</summary>
    public class ObjectInstaller : MonoBehaviour
    {
        private SceneContainer _scene;

        public IObjectContainer ObjectContainer { get; private set; }

        public event Action<IObjectContainer> OnContainerInstalled;

        public void Install(SceneContainer p_scene)
        {
            _scene = p_scene;
            var container = new ObjectContainer(p_scene, gameObject);
            ObjectContainer = container;
            foreach (var installer in gameObject.GetComponents<ObjectContainerInstaller>())
            {
                installer.Container = container;
                installer.Install();
            }

            p_scene.AddObject(container);
            p_scene.GetElement<IGuidSceneManager>(false)?.Add(container.Guid, container);
            container.Initialize();
            OnContainerInstalled?.Invoke(container);
        }

        protected internal override void OnDestroy()
        {
            if (ObjectContainer is not ObjectContainer container) return;

            container.Dispose();
            _scene.RemoveObject(container);
            _scene.GetElement<IGuidSceneManager>(false)?.Remove(container.Guid);
        }
    }
}
