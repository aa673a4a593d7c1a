/*
 * Mutable holder for one save slot's header data (file, name, version, UTC time, day, settler
 * count) plus flags set while the slot's file is verified and loaded.
 */
using System;

namespace ElleLia.VF.Save.Data
{
	public class SaveSlot
	{
		public string Filename { get; set; }
		public string SaveName { get; set; }
		public string GameVersion { get; set; }
		public long SaveUtcTime { get; set; }
		public int Day { get; set; }
		public int SettlersCount { get; set; }

		public bool Obsolete { get; set; }
		public bool Damaged { get; set; }
		public bool IsAutoSave { get; set; }

		public bool IsDummyFile { get; set; }
		public bool IsLoaded { get; set; }
		public bool IsVerifying { get; set; }
	}
}
