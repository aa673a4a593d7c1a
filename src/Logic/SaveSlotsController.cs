/*
 * Keeps an in-memory list of save slots in step with the files a dedicated SaveController manages,
 * and rotates a fixed number of autosave slots. Each file found is added as a verifying
 * placeholder, loaded so LoadSlot can fill its header fields, and checked for a status that marks
 * it good, obsolete, upgraded or damaged. Public queries first rescan the files, dropping slots
 * whose file is gone and verifying new ones. Tick must be called regularly: it drives the
 * controller's work and completes a quit deferred while files were busy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElleLia.Core.Save.Data;
using ElleLia.Core.Save.Logic;
using ElleLia.VF.Save.Data;
using UnityEngine;

namespace ElleLia.VF.Save.Logic
{
	public class SaveSlotsController
	{
		private readonly SaveController _saveSlotsSaveController;

		private readonly List<SaveSlot> _saveSlots = new List<SaveSlot>();
		private readonly List<SaveSlot> _autoSaveSlots = new List<SaveSlot>();
		/// <summary>
		/// Up to this many autosave slots are created; after that the oldest is reused.
		/// </summary>
		private const int AUTO_SAVE_SLOTS_COUNT = 3;

		public event Action OnSlotsUpdated;
		/// <summary>
		/// Set when a quit was refused because file work was still running; Tick then quits once it
		/// ends.
		/// </summary>
		private bool _isWaitingToClose;

		public SaveSlotsController(SaveElementsDatabaseSO p_elementsDatabase, SaveFileDefinitionSO p_saveFileDefinition,
			SaveContainerElementRefSO p_slotRef)
		{
			_saveSlotsSaveController = new SaveController(p_saveFileDefinition, p_elementsDatabase);
			// Only a load callback is subscribed, so reading a file's slot element fills a
			// SaveSlot through LoadSlot.
			_saveSlotsSaveController.SubscribeCallbacks(p_slotRef, null, LoadSlot);

			// Every file already present is verified at construction.
			CheckGameplaySaveSlots();

			Application.wantsToQuit += ApplicationWantsToQuitHandler;
		}

		public void Dispose()
		{
			// Removes the static quit hook; without it the application event keeps referencing
			// this controller.
			Application.wantsToQuit -= ApplicationWantsToQuitHandler;
		}

		public void Tick()
		{
			_saveSlotsSaveController.Tick();

			if (_isWaitingToClose)
			{
				// The deferred quit waits until background file work is finished, then clears the
				// flag so it runs once.
				if (!_saveSlotsSaveController.IsWorkingInBackground())
				{
					_isWaitingToClose = false;
					Application.Quit();
				}
			}
		}

		public void DeleteSlot(SaveSlot p_slot)
		{
			// Rescanning first drops slots whose file vanished, so the Contains check below
			// rejects them.
			RevalidateSlotsList();

			if (!_saveSlots.Contains(p_slot))
			{
				return;
			}

			_saveSlotsSaveController.RemoveFileInstance(p_slot.Filename);

			_saveSlots.Remove(p_slot);
			_autoSaveSlots.Remove(p_slot);

			OnSlotsUpdated?.Invoke();
		}

		public SaveSlot CreateSlot(string p_name)
		{
			// For example "My Save" becomes "My_Save", special characters are then stripped, and
			// the controller makes the name unique among existing files.
			string filename = p_name.Replace(" ", "_");
			filename = TextUtility.RemoveSpecialCharacters(filename);
			filename = _saveSlotsSaveController.GetUniqueFileName(filename);

			_saveSlotsSaveController.CreateFileInstance(filename);
			var newSlot = new SaveSlot()
			{
				Filename = filename,
				SaveName = p_name,
				IsLoaded = true,
				IsDummyFile = true
			};
			_saveSlots.Add(newSlot);

			OnSlotsUpdated?.Invoke();

			return newSlot;
		}

		public SaveSlot GetAutoSaveSlot()
		{
			RevalidateSlotsList();

			// Below three autosaves a new slot is created; otherwise the one with the smallest
			// SaveUtcTime is returned for reuse, e.g. times 100, 300 and 200 give the slot saved
			// at 100.
			if (_autoSaveSlots.Count < AUTO_SAVE_SLOTS_COUNT)
			{
				SaveSlot newSaveSlot = CreateSlot("AutosSave");
				newSaveSlot.IsAutoSave = true;
				newSaveSlot.IsLoaded = true;
				newSaveSlot.IsDummyFile = true;
				_autoSaveSlots.Add(newSaveSlot);

				return newSaveSlot;
			}

			return _autoSaveSlots.OrderBy(x => x.SaveUtcTime).First();
		}

		public SaveSlot GetNewestSlot()
		{
			RevalidateSlotsList();

			// Skips damaged, obsolete and still-verifying slots and picks the largest SaveUtcTime;
			// returns null when none qualify.
			return _saveSlots.Where(slot => !slot.Damaged && !slot.Obsolete && !slot.IsVerifying).
				OrderByDescending(slot => slot.SaveUtcTime).FirstOrDefault();
		}

		public List<SaveSlot> GetSaveSlots()
		{
			RevalidateSlotsList();

			// Returns the live list itself, so later additions and removals show through to
			// callers.
			return _saveSlots;
		}

		private void RevalidateSlotsList()
		{
			//Ensure that we have up to date data
			_saveSlotsSaveController.RescanForFileInstances();

			//remove deleted/missing files from slots
			bool needToUpdate = false;
			// Iterates a copy because slots are removed from _saveSlots inside the loop.
			foreach (SaveSlot slot in _saveSlots.ToArray())
			{
				//file has been deleted
				if (!_saveSlotsSaveController.FileInstanceNames.Contains(slot.Filename))
				{
					_autoSaveSlots.Remove(slot);
					_saveSlots.Remove(slot);
					needToUpdate = true;
					Debug.Log("Save slot file " + slot.Filename +" doesnt exist anymore!");
				}
			}

			//make sure new save slot files are added
			foreach (var filename in _saveSlotsSaveController.FileInstanceNames)
			{
				// Files without a slot are verified, which adds a placeholder; their update event
				// comes from the status handler, not from needToUpdate.
				if (!_saveSlots.Any(slot => slot.Filename == filename))
				{
					Debug.Log("Found " + filename + " new save slot file");
					VerifySlot(filename);
				}
			}

			if (needToUpdate)
			{
				OnSlotsUpdated?.Invoke();
			}
		}

		private void CheckGameplaySaveSlots()
		{
			foreach (var slotName in _saveSlotsSaveController.FileInstanceNames)
			{
				VerifySlot(slotName);
			}
		}

		private void VerifySlot(string p_slotFilename)
		{
			Debug.Log("Add slot to verify " + p_slotFilename);
			// The placeholder is added before loading so LoadSlot and SaveSlotStatusHandler find
			// it by filename.
			var slot = new SaveSlot{ Filename = p_slotFilename, IsVerifying = true, IsLoaded = false};
			_saveSlots.Add(slot);

			_saveSlotsSaveController.LoadFileInstance(p_slotFilename);
			// The status arrives through this callback and decides the slot's final flags.
			_saveSlotsSaveController.IsFileInstanceUpToDate(p_slotFilename, (status) => SaveSlotStatusHandler(p_slotFilename, status));
		}

		private void SaveSlotStatusHandler(string p_filename, SaveFileStatus p_status)
		{
			Debug.Log($"Save slot {p_filename} status: {p_status}");

			SaveSlot slot = GetSlotForFilename(p_filename);
			if (slot == null)
			{
				Debug.LogError("Slot for " + p_filename + " doesnt exist??");
				return;
			}

			switch (p_status)
			{
				case SaveFileStatus.Good:
					slot.IsVerifying = false;
					break;
				case SaveFileStatus.Obsolete:
					slot.IsVerifying = false;
					slot.Obsolete = true;
					break;
				case SaveFileStatus.Upgradable:
					// The file is upgraded and then reloaded. IsVerifying stays true until the
					// reload finishes; a failed reload marks the file as in error.
					_saveSlotsSaveController.UpgradeFileInstance(p_filename, () =>
					{
						_saveSlotsSaveController.LoadFileInstance(p_filename, new SaveController.CallbackArgs()
						{
							FailedCallback = () => SaveSlotStatusHandler(p_filename, SaveFileStatus.Error),
							FinishCallback = () => slot.IsVerifying = false
						});
					});

					break;
				case SaveFileStatus.Error:
					// Damaged slots end up loaded and not verifying; GetNewestSlot then skips them
					// through Damaged.
					slot.IsLoaded = true;
					slot.IsVerifying = false;
					slot.Damaged = true;
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(p_status), p_status, null);
			}

			OnSlotsUpdated?.Invoke();
		}

		private SaveSlot GetSlotForFilename(string p_slotFilename)
		{
			return _saveSlots.FirstOrDefault(slot => slot.Filename == p_slotFilename);
		}

		private void LoadSlot(ILoadRegisterController p_register)
		{
			// A file read with no matching slot gets a new one here.
			SaveSlot slot = GetSlotForFilename(p_register.SaveFileFilename);
			if (slot == null)
			{
				slot = new SaveSlot();
				_saveSlots.Add(slot);
			}

			slot.IsLoaded = true;

			slot.Filename = p_register.SaveFileFilename;
			// Header values are read by index 0 to 5 in the same order SaveSlot writes them;
			// changing one side alone mismatches the stored types.
			slot.SaveName = p_register.GetValue<string>(0);
			slot.GameVersion = p_register.GetValue<string>(1);
			slot.SaveUtcTime = p_register.GetValue<long>(2);
			slot.Day = p_register.GetValue<int>(3);
			slot.SettlersCount = p_register.GetValue<int>(4);
			slot.IsAutoSave = p_register.GetValue<bool>(5);

			// A slot loaded more than once (an upgraded file is read again) is listed once.
			if (slot.IsAutoSave && !_autoSaveSlots.Contains(slot))
			{
				_autoSaveSlots.Add(slot);
			}

			OnSlotsUpdated?.Invoke();
		}

		public void SaveSlot(ISaveRegisterController p_register)
		{
			// Writes the slot whose filename matches the file being saved; if none matches, an
			// error is logged and nothing is written.
			SaveSlot slot = _saveSlots.FirstOrDefault(slot => slot.Filename == p_register.SaveFileFilename);
			if (slot == null)
			{
				Debug.LogError("Failed to find slot of filename " + p_register.SaveFileFilename);
				return;
			}

			p_register.SetValue(0, slot.SaveName);
			p_register.SetValue(1, slot.GameVersion);
			p_register.SetValue(2, slot.SaveUtcTime);
			p_register.SetValue(3, slot.Day);
			p_register.SetValue(4, slot.SettlersCount);
			p_register.SetValue(5, slot.IsAutoSave);
		}

		private bool ApplicationWantsToQuitHandler()
		{
			// Returning false cancels Unity's quit request; Tick repeats the quit once background
			// work ends.
			if (_saveSlotsSaveController.IsWorkingInBackground())
			{
				_isWaitingToClose = true;
				return false;
			}

			return true;
		}
	}
}
