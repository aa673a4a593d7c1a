/*
 * Project-level save manager contract, ticked through Zenject's ITickable. It lists, creates,
 * deletes and selects save slots, saves to a new, given or autosave slot with callbacks for
 * completion and file writing, and loads the selected slot. Events report load and save outcomes
 * and slot list changes, and element references can subscribe save and load callbacks.
 */
using System;
using System.Collections.Generic;
using ElleLia.Core.Architecture.Data;
using ElleLia.Core.Architecture.Logic;
using ElleLia.Core.Save.Data;
using ElleLia.Core.Save.Logic;
using ElleLia.VF.Save.Data;
using Zenject;

namespace ElleLia.VF.Save.Logic
{
	public interface ISaveProjectManager : ILogicManager<IProjectContainer>, ITickable
	{
		bool CanLoadLatestSlot { get; }
		bool HasSelectedSaveToLoad { get; }
		bool IsLoadingGame { get; }
		bool IsLoading { get; }
		bool GameIsLoaded { get; set; }

		SavePrefabsDatabaseSO PrefabsDatabase { get; }
		SaveElementsDatabaseSO SaveElementsDatabase { get; }

		event Action OnBeforeGameplayLoad;
		event Action OnPostGameplayLoad;
		event Action OnFailedGameplayLoad;
		event Action OnSuccessGameplayLoad;
		event Action OnFailedGameplaySave;
		event Action OnSlotsListUpdated;

		/// <summary>
		/// These Func events supply the day and settler count; with several handlers, invoking one
		/// returns only the last handler's result.
		/// </summary>
		event Func<int> OnGetGameDay;
		event Func<int> OnGetGameSettlersAmount;

		void SubscribeRegister(SaveContainerElementRef p_ref, SaveController.SaveCallback p_saveCallback,
			SaveController.LoadCallback p_loadCallback);

		void UnsubscribeRegister(SaveContainerElementRef p_ref, SaveController.SaveCallback p_saveCallback,
			SaveController.LoadCallback p_loadCallback);

		SaveSlot GetNewestSlot();
		SaveSlot GetDummySlot();
		List<SaveSlot> GetSaveSlots();
		void DeleteSlot(SaveSlot p_slot);
		void SaveGameToNewSlot(string p_name, Action p_callback = null, Action p_wroteToFileCallback = null);
		void AutoSaveGame(Action p_callback = null, Action p_wroteToFileCallback = null);
		void SaveGameToSlot(SaveSlot p_slot, Action p_callback = null, Action p_wroteToFileCallback = null);
		bool SelectSlotToLoadGame(SaveSlot p_slot);
		bool SelectNewestSlotToLoadGame();
		void LoadGameSelectedSlot();

		void BeginLoading();
		void EndLoading();
	}
}
