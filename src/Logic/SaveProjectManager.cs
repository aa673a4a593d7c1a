using System;
using System.Collections.Generic;
using ElleLia.Core.Architecture.Data;
using ElleLia.Core.Architecture.Logic;
using ElleLia.Core.Save.Data;
using ElleLia.Core.Save.Logic;
using ElleLia.Utility;
using ElleLia.VF.Save.Data;
using Debug = UnityEngine.Debug;

namespace ElleLia.VF.Save.Logic
{
    /// Manages all of save functionalities.
    /// Lets SaveContainerElements register to Save and Load callbacks.
    /// Saves and loads whole games with the use of ISaveRegister
    /// Has a field of current slot where it save the game when lating Saving. 
    /// Saves and loads game slot and provides interface for managing it.
    /// Contains database of save prefabs,
    /// and savedata that are mostly requested by game Controllers.
    internal class SaveProjectManager : LogicManager<IProjectContainer>, ISaveProjectManager
    {
        public event Action OnSlotsListUpdated;

        public event Action OnBeforeGameplayLoad;

        public event Action OnPostGameplayLoad;

        public event Action OnFailedGameplayLoad;

        public event Action OnSuccessGameplayLoad;

        public event Action OnFailedGameplaySave;

        /// <summary>
        /// Used for getting actual day statistic for slot file.
        /// </summary>
        public event Func<int> OnGetGameDay;

        /// <summary>
        /// Used for getting actual settlers' amount statistic for slot file.
        /// </summary>
        public event Func<int> OnGetGameSettlersAmount;

        public bool CanLoadLatestSlot => _saveSlotsController.GetNewestSlot() != null;

        /// <summary>
        /// Flag that controls if the game is in process of loading.
        /// Used for controlling loading screen.
        /// </summary>
        public bool IsLoadingGame => _isLoadingGame;
        
        /// <summary>
        /// Flag that controls if the save files are in process of loading.
        /// Used for controlling main menu buttons interactions.
        /// </summary>
        public bool IsLoading => _isLoading;

        public SavePrefabsDatabaseSO PrefabsDatabase => _prefabsDatabase;

        public SaveElementsDatabaseSO SaveElementsDatabase => _saveElementsDatabase;

        public bool HasSelectedSaveToLoad => _selectedSlotToLoad != null;

        public bool GameIsLoaded { get; set; }
        
        private readonly SaveElementsDatabaseSO _saveElementsDatabase;
        private readonly SavePrefabsDatabaseSO _prefabsDatabase;
        private readonly SaveController _gameplaySaveController;
        private readonly SaveSlotsController _saveSlotsController;

        private bool _isLoadingGame;
        private bool _isWaitingToClose;
        
        // flag shide indicating save slots are loading. Used for controllin buttons interaction
        private bool _isLoading;
        private SaveSlot _selectedSlotToLoad;

        public SaveProjectManager(
            IProjectContainer p_container,
            SaveElementsDatabaseSO p_elementsDatabase,
            SavePrefabsDatabaseSO p_prefabsDatabase,
            SaveFileDefinitionSO p_saveFileDefinition,
            SaveContainerElementRefSO p_saveSlotDataReference) : base(p_container)
        {
            _saveElementsDatabase = p_elementsDatabase;
            _prefabsDatabase = p_prefabsDatabase;
            _saveSlotsController = new SaveSlotsController(p_elementsDatabase, p_saveFileDefinition, p_saveSlotDataReference);
            // Forwards slot list changes so listeners subscribe here instead of on the inner
            // controller.
            _saveSlotsController.OnSlotsUpdated += () => OnSlotsListUpdated?.Invoke();

            // Game save doesn't need instancing (like load).
            // It is always one.
            _gameplaySaveController = new SaveController(p_saveFileDefinition, p_elementsDatabase);

            // The slot controller's SaveSlot callback is registered for the slot data reference,
            // so every gameplay save also writes slot metadata; its load callback does nothing.
            _gameplaySaveController.SubscribeCallbacks(p_saveSlotDataReference, _saveSlotsController.SaveSlot, _ => { });
        }

        /// <summary>
        /// Subscribed here and removed in DisposeElement; without removal a disposed manager would
        /// keep vetoing quits.
        /// </summary>
        public void InitializeElement() => UnityEngine.Application.wantsToQuit += ApplicationWantsToQuitHandler;

        public void DisposeElement()
        {
            _saveSlotsController.Dispose();
            UnityEngine.Application.wantsToQuit -= ApplicationWantsToQuitHandler;
            // Clears post-load listeners so a new load does not invoke handlers from a disposed
            // scene.
            OnPostGameplayLoad = null;
        }

        /// <summary>
        /// Both controllers must be ticked every frame for background saves and slot refreshes to
        /// progress.
        /// </summary>
        public void Tick()
        {
            _saveSlotsController.Tick();
            _gameplaySaveController.Tick();

            // Quit is retried here only after ApplicationWantsToQuitHandler vetoed it because a
            // save was still running.
            if (!_isWaitingToClose)
            {
                return;
            }

            if (!_gameplaySaveController.IsWorkingInBackground())
            {
                // Cleared before Quit so a second Quit request is not issued while the first is
                // being handled.
                _isWaitingToClose = false;
                UnityEngine.Application.Quit();
            }
        }

        /// <summary>
        /// Add proper serialization and deserialization callbacks for descibed save element reference.
        /// </summary>
        public void SubscribeRegister(SaveContainerElementRef p_ref,
            SaveController.SaveCallback p_saveCallback,
            SaveController.LoadCallback p_loadCallback)
        {
            _gameplaySaveController.SubscribeCallbacks(p_ref, p_saveCallback, p_loadCallback);
        }

        /// <summary>
        /// Deregister proper serialization and deserialization callbacks for descibed save element reference.
        /// </summary>
        public void UnsubscribeRegister(SaveContainerElementRef p_ref,
            SaveController.SaveCallback p_saveCallback,
            SaveController.LoadCallback p_loadCallback)
        {
            _gameplaySaveController.UnsubscribeCallbacks(p_ref, p_saveCallback, p_loadCallback);
        }

        public SaveSlot GetNewestSlot() => _saveSlotsController.GetNewestSlot();

        /// <summary>
        /// Get dummy slot file with current statistics.
        /// Used for newcoming save game.
        /// </summary>
        public SaveSlot GetDummySlot()
        {
            SaveSlot slot = new SaveSlot();
            UpdateSlotData(slot);
            return slot;
        }

        public List<SaveSlot> GetSaveSlots() => _saveSlotsController.GetSaveSlots();

        /// <summary>
        /// Update slot statistics: game time and versions and load actual day and settlers amount.
        /// </summary>
        private void UpdateSlotData(SaveSlot p_slot)
        {
            p_slot.GameVersion = UnityEngine.Application.version;
            // Stored as UTC ticks, so slots compare by save time regardless of the player's time
            // zone.
            p_slot.SaveUtcTime = DateTime.UtcNow.Ticks;
            // With no listener the statistic falls back to 0; with several listeners only the last
            // return value is used.
            p_slot.Day = OnGetGameDay?.Invoke() ?? 0;
            p_slot.SettlersCount = OnGetGameSettlersAmount?.Invoke() ?? 0;
        }

        public void DeleteSlot(SaveSlot p_slot) => _saveSlotsController.DeleteSlot(p_slot);

        /// <summary>
        /// Save game to new save slot. Selected by player.
        /// </summary>
        public void SaveGameToNewSlot(string p_name, Action p_callback = null, Action p_wroteToFileCallback = null)
        {
            SaveSlot newSave = _saveSlotsController.CreateSlot(p_name);
            SaveGameToSlot(newSave, p_callback, p_wroteToFileCallback);
        }

        /// <summary>
        /// Save game to auto save save slot.
        /// </summary>
        public void AutoSaveGame(Action p_callback = null, Action p_wroteToFileCallback = null)
        {
            SaveSlot newSave = _saveSlotsController.GetAutoSaveSlot();
            SaveGameToSlot(newSave, p_callback, p_wroteToFileCallback);
        }

        /// <summary>
        /// General save game function.
        /// Optional callbacks before, after save game finishes, and after writing to file.
        /// Writing to file callback isn't called on main thread.
        /// </summary>
        public void SaveGameToSlot(SaveSlot p_slot, Action p_callback = null, Action p_wroteToFileCallback = null)
        {
            // Damaged slots are never written to; the request is dropped without calling any
            // callback.
            if (p_slot.Damaged)
            {
                Debug.LogError("Trying to save into damaged slot!");
                return;
            }

            // The obsolete file is removed before the new write so old data cannot be read back
            // with the new save.
            if (p_slot.Obsolete)
            {
                Debug.Log($"Saving into obsolete slot! Deleting file before save");
                _gameplaySaveController.RemoveFileInstance(p_slot.Filename);
            }

            UpdateSlotData(p_slot);
            // Flags are reset only after UpdateSlotData, so the slot is marked healthy before the
            // write finishes.
            p_slot.Damaged = false;
            p_slot.Obsolete = false;
            Debug.Log($"Saving into {p_slot.SaveName} save!");
            _gameplaySaveController.SaveFileInstance(p_slot.Filename,
                new SaveController.CallbackArgs
                {
                    DelayedCallback = p_callback,
                    SuccessCallback = () =>
                    {
                        Debug.Log($"Successfuly save slot {p_slot.SaveName}");
                        p_slot.IsDummyFile = false;
                    },
                    FailedCallback = () =>
                    {
                        OnFailedGameplaySave?.Invoke();
                        Debug.LogError($"Failed to save slot {p_slot.SaveName}");
                        // A slot that was never saved successfully is removed on failure, so a
                        // failed first save leaves no empty entry.
                        if (p_slot.IsDummyFile)
                        {
                            _saveSlotsController.DeleteSlot(p_slot);
                        }
                    },
                    FinishCallback = p_wroteToFileCallback
                });

            // Raised right after the save starts, not when it completes, so the list shows the
            // slot with its fresh statistics.
            OnSlotsListUpdated?.Invoke();
        }

        /// <summary>
        /// Select game slot to load.
        /// </summary>
        public bool SelectSlotToLoadGame(SaveSlot p_slot)
        {
            // Only slots currently held by the slot controller can be selected; stale references
            // are rejected.
            if (!_saveSlotsController.GetSaveSlots().Contains(p_slot))
            {
                Debug.LogError($"Slot is not present in slots list!");
                return false;
            }

            _selectedSlotToLoad = p_slot;
            return true;
        }

        /// <summary>
        /// Select newest game slot to load.
        /// </summary>
        public bool SelectNewestSlotToLoadGame()
        {
            SaveSlot newestSlot = _saveSlotsController.GetNewestSlot();

            if (newestSlot == null)
            {
                Debug.LogError("Failed to get newest slot!");
                return false;
            }

            _selectedSlotToLoad = newestSlot;
            return true;
        }

        /// <summary>
        /// Load game selected slot.
        /// If any error will occur during load, game will be sent back to main menu.
        /// </summary>
        public void LoadGameSelectedSlot()
        {
            if (_selectedSlotToLoad == null)
            {
                Debug.LogError($"Selected slot is null!");
                return;
            }

            // The file may have been deleted since selection; the failure and finish handlers
            // still run so listeners leave the loading state.
            if (!_saveSlotsController.GetSaveSlots().Contains(_selectedSlotToLoad))
            {
                Debug.LogError($"Selected slot file {_selectedSlotToLoad.Filename} doesnt exist anymore!");
                GameFailedLoadHandler();
                GameFinishLoadingHandler();
                return;
            }

            // Gameplay ticking stays paused until GameFinishLoadingHandler succeeds, keeping
            // systems from running on half-loaded data.
            _isLoadingGame = true;
            GameIsLoaded = true;
            Container.ToggleTickPause(true);

            _gameplaySaveController.LoadFileInstance(_selectedSlotToLoad.Filename,
                new SaveController.CallbackArgs
                {
                    BeforeLoadCallback = OnBeforeGameplayLoad,
                    DelayedCallback = GameFinishLoadingHandler,
                    SuccessCallback = GameSuccessfulLoadHandler,
                    FailedCallback = GameFailedLoadHandler
                });
        }

        /// <summary>
        /// Invoked when game is downloaded from save file.
        /// Unpause gameplay and complete gameplay load operation.
        /// </summary>
        private void GameFinishLoadingHandler()
        {
            // A post-load listener that reports failure keeps the game paused and _isLoadingGame
            // set while the failure handler runs.
            if (!OnPostGameplayLoad.SafeInvoke(true))
            {
                GameFailedLoadHandler();
                return;
            }

            _isLoadingGame = false;
            // The selection is cleared only after a successful finish, so a failed load can be
            // retried with the same slot.
            _selectedSlotToLoad = null;
            Container.ToggleTickPause(false);
            UnityEngine.Cursor.visible = false;
            UnityEngine.Cursor.lockState = UnityEngine.CursorLockMode.Locked;
        }

        /// <summary>
        /// Invoked when game is downloaded from save file.
        /// Buffer delegate by checking if any listeners has any issue. 
        /// </summary>
        private void GameSuccessfulLoadHandler()
        {
            // A listener can fail the load even after the file was read successfully.
            if (!OnSuccessGameplayLoad.SafeInvoke(true))
            {
                GameFailedLoadHandler();
            }
        }

        /// <summary>
        /// SafeInvoke is passed false here, unlike the success paths, which pass true.
        /// </summary>
        private void GameFailedLoadHandler() => OnFailedGameplayLoad.SafeInvoke(false);

        /// <summary>
        /// Called when Application wants to close.
        /// If SaveController is working in background - it postpone game closing after finish. 
        /// </summary>
        private bool ApplicationWantsToQuitHandler()
        {
            // Returning false cancels this quit; Tick calls Quit again once background work ends.
            if (_gameplaySaveController.IsWorkingInBackground())
            {
                _isWaitingToClose = true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Set by callers around slot list loading; unrelated to _isLoadingGame.
        /// </summary>
        public void BeginLoading() => _isLoading = true;

        public void EndLoading() => _isLoading = false;
    }
}
