// Stand-ins for the other parts of the game framework that the save managers call: utility,
// statistics, Guid lookup, effects, quests, input, time and notifications. Each keeps and saves
// what its called members name, and no more.
using System;
using System.Collections.Generic;
using ElleLia.Core.Architecture.Data;
using ElleLia.Core.Architecture.Logic;
using ElleLia.Core.Save.Data;
using ElleLia.Core.Save.Logic;
using UnityEngine;

namespace ElleLia.Utility
{
    public static class ActionExtensions
    {
        /// <summary>
        /// Runs each listener and logs what one throws instead of passing it on. Returns whether all
        /// ran without throwing; the flag says whether to stop at the first one that throws.
        /// </summary>
        public static bool SafeInvoke(this Action p_action, bool p_stopOnException)
        {
            var success = true;
            foreach (var listener in p_action?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                try
                {
                    ((Action)listener)();
                }
                catch (Exception exception)
                {
                    Debug.LogError(exception);
                    success = false;
                    if (p_stopOnException) break;
                }
            }

            return success;
        }
    }
}

namespace ElleLia.Core.Statistics.Data
{
    [Serializable]
    public class InspectorExhaustibleStatisticReference
    {
    }

    [Serializable]
    public class InspectorStatsModifiers
    {
    }

    [Serializable]
    public class StatisticModifier
    {
    }

    [Serializable]
    public class StatModifiersReference
    {
    }
}

namespace ElleLia.Core.Statistics.Logic
{
    /// <summary>An object's named values, saved as one register.</summary>
    public class StatisticsObjectManager : LogicManager<IObjectContainer>
    {
        public StatisticsObjectManager(IObjectContainer p_container) : base(p_container)
        {
        }

        public string SaveRegisterID => "9e7a2c41-3b6d-4f0e-8c5a-1d2e3f4a5b6c";

        public Dictionary<string, float> Values { get; } = new Dictionary<string, float>();

        public void Save(ISaveRegisterController p_register) => p_register.SetValue(0, Values);

        public void Load(ILoadRegisterController p_register)
        {
            Values.Clear();
            foreach (var value in p_register.GetValue<Dictionary<string, float>>(0))
            {
                Values[value.Key] = value.Value;
            }
        }
    }
}

namespace ElleLia.Core.Identification.Logic
{
    public interface IGuidSceneManager
    {
        void Add(Guid p_guid, IObjectContainer p_container);
        void Remove(Guid p_guid);
    }

    public class GuidSceneManager : LogicManager<ISceneContainer>, IGuidSceneManager
    {
        public GuidSceneManager(ISceneContainer p_container) : base(p_container)
        {
        }

        public Dictionary<Guid, IObjectContainer> Objects { get; } = new Dictionary<Guid, IObjectContainer>();

        public void Add(Guid p_guid, IObjectContainer p_container) => Objects[p_guid] = p_container;

        public void Remove(Guid p_guid) => Objects.Remove(p_guid);
    }
}

namespace ElleLia.Core.Effects.Logic
{
    public class EffectsConfig
    {
        public SaveContainerElementRefSO SaveRef;
    }

    public class EffectsSceneManager : LogicManager<ISceneContainer>
    {
        public EffectsSceneManager(ISceneContainer p_container, SaveContainerElementRefSO p_saveRef) : base(p_container) =>
            Config = new EffectsConfig { SaveRef = p_saveRef };

        public EffectsConfig Config { get; }

        public void Save(ISaveRegisterController p_register)
        {
        }

        public void Load(ILoadRegisterController p_register)
        {
        }
    }
}

namespace ElleLia.Core.Quests.Logic
{
    public interface IQuestSceneManager
    {
        SaveContainerElementRefSO SaveReference { get; }
        void Save(ISaveRegisterController p_register);
        void Load(ILoadRegisterController p_register);
        void AfterLoadCallback();
    }

    public class QuestSceneManager : LogicManager<ISceneContainer>, IQuestSceneManager
    {
        public QuestSceneManager(ISceneContainer p_container, SaveContainerElementRefSO p_saveReference) : base(p_container) =>
            SaveReference = p_saveReference;

        public SaveContainerElementRefSO SaveReference { get; }

        public void Save(ISaveRegisterController p_register)
        {
        }

        public void Load(ILoadRegisterController p_register)
        {
        }

        public void AfterLoadCallback()
        {
        }
    }
}

namespace ElleLia.Core.Input.Logic
{
    public interface IInputSceneManager
    {
        void DisableInput();
        void EnableInput();
    }

    public class InputSceneManager : LogicManager<ISceneContainer>, IInputSceneManager
    {
        public InputSceneManager(ISceneContainer p_container) : base(p_container)
        {
        }

        public bool InputEnabled { get; private set; } = true;

        public void DisableInput() => InputEnabled = false;

        public void EnableInput() => InputEnabled = true;
    }
}

namespace ElleLia.Core.Time.Data
{
    public enum TimeMode
    {
        Pause,
        Run
    }
}

namespace ElleLia.Core.Time.Logic
{
    using ElleLia.Core.Time.Data;

    public interface ITimeProjectManager
    {
        TimeMode CurrentTimeMode { get; }
        void SetTimeMode(TimeMode p_mode);
    }

    public class TimeProjectManager : LogicManager<IProjectContainer>, ITimeProjectManager
    {
        public TimeProjectManager(IProjectContainer p_container) : base(p_container)
        {
        }

        public TimeMode CurrentTimeMode { get; private set; } = TimeMode.Run;

        public void SetTimeMode(TimeMode p_mode) => CurrentTimeMode = p_mode;
    }
}

namespace ElleLia.VF.Notification.Logic
{
    public class DefaultNotification
    {
        public DefaultNotification(string p_text, Sprite p_icon)
        {
            Text = p_text;
            Icon = p_icon;
        }

        public string Text { get; }
        public Sprite Icon { get; }
    }

    public interface INotificationSceneManager
    {
        void Print(DefaultNotification p_notification);
    }

    /// <summary>Shows a notification by writing its text to the console.</summary>
    public class NotificationSceneManager : LogicManager<ISceneContainer>, INotificationSceneManager
    {
        public NotificationSceneManager(ISceneContainer p_container) : base(p_container)
        {
        }

        public void Print(DefaultNotification p_notification) => Console.WriteLine("[notification] " + p_notification.Text);
    }
}
