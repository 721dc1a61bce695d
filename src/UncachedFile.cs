using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using System.Xml;
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;


namespace Cyravo.CymeVo
{
	/// <summary>
	/// Gestion des traces de cache du disque dur pour les fichiers manipulés en écriture seule.
	/// </summary>
	public class UncachedFile
	{
		/// <summary>
		/// Enum EFileAccess
		/// </summary>
		[Flags]
		public enum EFileAccess : uint
		{
			/// <summary>
			/// Readonly access
			/// </summary>
			GenericRead = 0x80000000,
			/// <summary>
			/// Write access
			/// </summary>
			GenericWrite = 0x40000000,
			GenericExecute = 0x20000000,
			GenericAll = 0x10000000,
		}

		[Flags]
		public enum EFileAttributes : uint
		{
			Readonly = 0x00000001,
			Hidden = 0x00000002,
			System = 0x00000004,
			Directory = 0x00000010,
			Archive = 0x00000020,
			Device = 0x00000040,
			Normal = 0x00000080,
			Temporary = 0x00000100,
			SparseFile = 0x00000200,
			ReparsePoint = 0x00000400,
			Compressed = 0x00000800,
			Offline = 0x00001000,
			NotContentIndexed = 0x00002000,
			Encrypted = 0x00004000,
			/// <summary>
			/// High-bit flags combine with the attribute bits into one dwFlagsAndAttributes value
			/// for CreateFile.
			/// </summary>
			Write_Through = 0x80000000,
			Overlapped = 0x40000000,
			NoBuffering = 0x20000000,
			RandomAccess = 0x10000000,
			SequentialScan = 0x08000000,
			DeleteOnClose = 0x04000000,
			BackupSemantics = 0x02000000,
			PosixSemantics = 0x01000000,
			OpenReparsePoint = 0x00200000,
			OpenNoRecall = 0x00100000,
			FirstPipeInstance = 0x00080000
		}

		[Flags]
		/// <summary>
		/// Flag (bit style) - ReadOnly, write, readwrite, delete
		/// </summary>
		public enum EFileShare : uint
		{
			/// <summary>
			/// Nothing, exclusive mode
			/// </summary>
			None = 0x00000000,
			/// <summary>
			/// Read
			/// </summary>
			Read = 0x00000001,
			/// <summary>
			/// Write
			/// </summary>
			Write = 0x00000002,
			/// <summary>
			/// Delete
			/// </summary>
			Delete = 0x00000004
		}

		/// <summary>
		/// Enum ECreationDisposition
		/// </summary>
		public enum ECreationDisposition : uint
		{
			/// <summary>
			/// Creates a new file only if it does not exist
			/// </summary>
			New = 1,
			/// <summary>
			/// Creates always => re-create a new file whatever exists
			/// </summary>
			CreateAlways = 2,
			/// <summary>
			/// Opens an existing file only, fails if it does not exist
			/// </summary>
			OpenExisting = 3,
			OpenAlways = 4,
			TruncateExisting = 5
		}

		/// <summary>
		/// Api Win32 qui gère l'écriture de fichier depuis les API du système.
		/// </summary>
		[DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
		public static extern SafeFileHandle CreateFile(
			  string lpFileName,        // file name
			  EFileAccess dwDesiredAccess,     // access mode
			  EFileShare dwShareMode,      // share mode
			  IntPtr lpSecurityAttributes, // SD
			  ECreationDisposition dwCreationDisposition, // how to create
			  EFileAttributes dwFlagsAndAttributes,    // file attributes
			  IntPtr hTemplateFile         // handle to template file
			  );
		static TraceSwitch m_Traqueur = Cyravo.Ngv.Traqueur.TraqueSwitch.GetSwitch("FileIO", TraceLevel.Warning);
		readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(unchecked((int)0xffffffff));

		/// <summary>
		/// Méthode privée de sync du cache.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool FlushFileBuffers(SafeFileHandle hFile);

		public static bool Write(XmlDocument doc, string fileName)
		{
			bool ok = false;

			object[] oArgs = { fileName };
			Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Cyravo.Ngv.Traqueur.Stamp("<UncachedFile/>: Starting HDD write({0})", oArgs));

			// FileMode.Create truncates an existing file, so a crash mid-save can leave it
			// partial.
			using (var fw = new FileStream(fileName, FileMode.Create, FileAccess.Write))
			{
				// The writer is disposed before Sync runs, so its buffered text has reached the OS
				// before the cache flush.
				using (var sw = new StreamWriter(fw, Encoding.UTF8))
				{
					doc.Save(sw);
					// ok is set only when Save returns; exceptions from the stream or Save
					// propagate to the caller instead of returning false.
					ok = true;
				}
			}

			Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Cyravo.Ngv.Traqueur.Stamp("<UncachedFile/>: Write done, starting HDD Sync"));
			// Sync runs even after a successful managed write, to push the OS cache to disk.
			Cyravo.Ngv.HddCache.Sync(fileName);
			Trace.WriteLineIf(m_Traqueur.TraceVerbose, new Cyravo.Ngv.Traqueur.Stamp("<UncachedFile/>: HDD Sync done."));

			return ok;
		}
	}
}
