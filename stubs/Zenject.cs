// Stand-in for Zenject: the bindings the save installers make, and what a host needs to start them
// (binding an instance, resolving, and finding every ITickable to tick).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Zenject
{
    public interface ITickable
    {
        void Tick();
    }

    public abstract class ScriptableObjectInstaller : ScriptableObject
    {
        public DiContainer Container { get; set; }

        public abstract void InstallBindings();
    }

    public class DiContainer
    {
        private readonly DiContainer _parent;
        private readonly List<Binding> _bindings = new List<Binding>();

        public DiContainer(DiContainer p_parent = null) => _parent = p_parent;

        public Binding Bind<T>()
        {
            var binding = new Binding(this, typeof(T));
            _bindings.Add(binding);
            return binding;
        }

        public T Resolve<T>() => (T)Resolve(typeof(T));

        /// <summary>
        /// Looks only at this container's own bindings, unlike Zenject, which also collects matches
        /// from parent containers.
        /// </summary>
        public List<T> ResolveAll<T>() =>
            _bindings.Where(x => x.Contract == typeof(T)).Select(x => (T)Resolve(x)).ToList();

        private object Resolve(Type p_type)
        {
            var binding = _bindings.FirstOrDefault(x => x.Contract == p_type);
            if (binding != null)
            {
                return Resolve(binding);
            }

            return _parent != null ? _parent.Resolve(p_type) : throw new InvalidOperationException($"Nothing is bound to {p_type}");
        }

        private object Resolve(Binding p_binding) =>
            p_binding.Instance ??= p_binding.FromResolveFlag ? Resolve(p_binding.Concrete) : Create(p_binding);

        /// <summary>
        /// Calls the constructor with the given arguments, matched by type in order, and resolves the
        /// other parameters.
        /// </summary>
        private object Create(Binding p_binding)
        {
            var constructor = p_binding.Concrete.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .OrderByDescending(x => x.GetParameters().Length).First();
            var unused = p_binding.Arguments.ToList();
            var values = constructor.GetParameters().Select(parameter =>
            {
                var argument = unused.FirstOrDefault(parameter.ParameterType.IsInstanceOfType);
                if (argument == null)
                {
                    return Resolve(parameter.ParameterType);
                }

                unused.Remove(argument);
                return argument;
            }).ToArray();
            return constructor.Invoke(BindingFlags.DoNotWrapExceptions, null, values, null);
        }

        public class Binding
        {
            private readonly DiContainer _container;
            internal readonly Type Contract;
            internal Type Concrete;
            internal object[] Arguments = Array.Empty<object>();
            internal bool FromResolveFlag;
            internal object Instance;

            internal Binding(DiContainer p_container, Type p_contract)
            {
                _container = p_container;
                Contract = Concrete = p_contract;
            }

            public Binding To<T>()
            {
                Concrete = typeof(T);
                return this;
            }

            /// <summary>
            /// Does nothing here, since every binding keeps its first instance and so acts as
            /// single anyway. In Zenject a binding without a scope is transient and gives a new
            /// instance on each resolve.
            /// </summary>
            public Binding AsSingle() => this;

            public Binding WithArguments(params object[] p_arguments)
            {
                Arguments = p_arguments;
                return this;
            }

            public void NonLazy() => _container.Resolve(this);

            public void FromResolve() => FromResolveFlag = true;

            public void FromInstance(object p_instance) => Instance = p_instance;
        }
    }
}
