/*
 * Keeps a bounded first-in-first-out queue of INgcEvent objects that survives restarts: each
 * queued event is written to its own XML file named after the queue and a slot number. In memory
 * the queue is a ring of m_Depth + 1 slots with an insert index and an extract index. Insert
 * writes the element file before it fills a slot, and Extract empties a slot and deletes its file.
 * The constructor runs _Init, which rebuilds the ring from disk, works out from the gaps in the
 * file numbers whether the stored queue had wrapped, and renumbers files when the layout or the
 * requested depth no longer matches. _Init, Insert, Extract, ReadButDontExtract and EventsQty all
 * run under m_Locker.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Cyravo.Ngv.Config;
using Cyravo.Ngv.Platform;
using Cyravo.Ngv.Traqueur;

namespace Cyravo.CymeVo
{
   /// <summary>
   /// Persistent ring queue of events; a caller sees it only through Insert, Extract,
   /// ReadButDontExtract, EventsQty and Name.
   /// </summary>
   [Obsolete("Use FifoPersist<T> class instead.")]
   internal class NgcEventFifo
   {
    /// <summary>
    /// depth is the maximum number of queued events, and _Init may raise it to fit files already on
    /// disk; mustClean discards every stored element and snapshot before loading.
    /// </summary>
    public NgcEventFifo(string fifoName, int depth, bool mustClean)
    {
      m_FifoName = fifoName;
      m_Depth    = depth;
      // Name and depth must be set first, because _Init derives the folder and the file names from
      // Name and checks the stored files against m_Depth.
      _Init(mustClean);
    }
  //-------------------------------------------------------------------
    #region Sauvegarde / rechargement

    private void _BackupFifo()
    {
      // Writes a snapshot of m_Events to "{Name}_fifo.xml": the root element carries Fifo, Count
      // and IsDirty, and each element is appended as a FIFOELEM with its Index and NGCEVENT
      // content.
      var doc = new XmlDocument();
      doc.LoadXml(m_FifoEmptyDoc);
      doc.DocumentElement.SetAttribute("Fifo", Name);
      doc.DocumentElement.SetAttribute("Count", m_Events.Count.ToString());
      doc.DocumentElement.SetAttribute("IsDirty", m_FifoDirty.ToString());
      foreach (var elem in m_Events)
        elem.AppendToXml(doc);

      var path = Path.Combine(FolderName, string.Format("{0}_fifo.xml", Name));
      // A failed write is only traced; the element files on disk remain the fallback source.
      try
      {
        UncachedFile.Write(doc, path);
        Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp("<NgcEventFifo/>: FIFO {0} backuped as {1}", Name, path));
      }
      catch (Exception e)
      {
        Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp("<NgcEventFifo/>: FIFO {0}: Cannot backup: {1}", Name, e));
      }
    }

    /// <summary>
    /// The slot index is padded to at least four digits, so Name "Q" with index 7 gives
    /// "Q_Elem_X0007.xml", and FifoElem._InitIndex reads the number back from after "_X".
    /// </summary>
    private string _FileName(int index)
    {
      return string.Format("{0}_Elem_X{1}.xml", Name, index.ToString("D4"));
    }

    /// <summary>
    /// Removes the snapshot file; a missing file is not an error, and a failed delete is only
    /// traced.
    /// </summary>
    private void _ForgetBackup()
    {
      var backup = Path.Combine(FolderName, string.Format("{0}_fifo.xml", Name));
      if (File.Exists(backup))
      {
        try
        {
          File.Delete(backup);
          Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp("<NgcEventsFifo/>: FIFO {0}: Backup file removed.", Name));
        }
        catch (Exception e)
        {
          Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp("<NgcEventsFifo/>: FIFO {0}: Cannot remove backup file {1}: {2} - {3}", Name, backup, e.GetType(), e.Message));
        }
      }
    }

    private void _ForgetFifoFiles()
    {
      // The pattern matches the element files of this queue ("{Name}_Elem_X####.xml") and any
      // other file that starts with Name and contains "_X".
      var files = Directory.GetFiles(FolderName, string.Format("{0}*_X*.xml", Name));
      foreach (var file in files)
      {
        try
        {
          File.Delete(file);
        }
        catch (Exception e)
        {
          Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp("<NgcEventFifo/>: FIFO {0}: Cannot remove invalid file {1}: {2} - {3}", Name, file, e.GetType(), e.Message));
        }
      }
    }

    /// <summary>
    /// Loads the stored queue, classifies it as Empty, Simple (one contiguous run of indexes), Loop
    /// (wrapped, with one gap between the insert and extract positions) or Bad, repairs its
    /// numbering if needed, and fills m_Fifo.
    /// </summary>
    private void _Init(bool mustClean)
    {
      lock (m_Locker)
      {
        if (mustClean)
        {
          _ForgetFifoFiles();
          _ForgetBackup();
        }
        var somethingHasBeenRepaired = false;
        m_FifoDirty = false;
        // A readable snapshot wins over the element files; null means there was no snapshot or it
        // could not be parsed.
        m_Events = _LoadFifoFromBackup();
        if (m_Events == null)
        {
          m_Events = new List<FifoElem>();
          // Without a snapshot, each element file is parsed on its own, and a file that fails (for
          // example bad XML or an unparsable Date or ExtKey) is deleted and marks the queue dirty.
          var filenames = Directory.GetFiles(FolderName, string.Format("{0}*_X*.xml", Name));
          foreach (var filename in filenames)
          {
            try
            {
              m_Events.Add(new FifoElem(filename));
            }
            catch (Exception e)
            {
              m_FifoDirty = true;
              try
              {
                File.Delete(filename);
                Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp("<NgcEventFifo/>: FIFO {0}: Removing invalid file {1}: {2} - {3}", Name, filename, e.GetType(), e.Message));
              }
              catch(Exception e2)
              {
                Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp("<NgcEventFifo/>: FIFO {0}: Cannot remove invalid file {1}: {2} - {3}", Name, filename, e2.GetType(), e2.Message));
              }
            }
          }
          // The rebuilt list is saved as a snapshot at once, so the queue's content also exists in
          // one file while the files are renumbered below.
          _BackupFifo();
        }
        else
        {
          // With a snapshot loaded, all element files are deleted and rewritten from the snapshot,
          // so the files on disk match it exactly.
          _ForgetFifoFiles();
          foreach (var elem in m_Events)
            elem.SaveImage(FolderName);
        }
        // A dirty queue skips the gap scan below and is renumbered as a Simple run.
        somethingHasBeenRepaired = m_FifoDirty;
        if (m_Events.Count > 0)
        {
          // The gap scan below relies on ascending index order.
          m_Events.Sort(FifoElem.ByIndex);
          m_ExtractIndex = m_Events[0].Index;
          m_InsertIndex = 0;
          m_Type = EType.Simple;
          // Only the first gap can make a Loop, and any second gap ends the scan as Bad, because
          // Bad sets m_FifoDirty.
          for (var i = 0; !m_FifoDirty && i + 1 < m_Events.Count; ++i)
          {
            // Number of free slots between two neighbouring indexes; 2 followed by 6 gives 3.
            int SequenceLength = m_Events[i + 1].Index - m_Events[i].Index - 1;
            if (SequenceLength > 0)
            {
              if (m_InsertIndex == 0)
              {
                // In a wrapped ring the next insert goes just after the gap start and the oldest
                // event sits just after the gap end; with indexes 0,1,2,6,7 that gives insert 3
                // and extract 6.
                m_Type = EType.Loop;
                m_InsertIndex = m_Events[i].Index + 1;
                m_ExtractIndex = m_InsertIndex + SequenceLength;
                int lastEventIndex = m_Events[m_Events.Count - 1].Index;
                // Zero only when the indexes start at 0 and the single gap is the only hole; for
                // 0,1,2,6,7 the result is 7 - (5 + 3 - 1) = 0, while 1,2,5,6 gives 1.
                int MissingEvents = lastEventIndex - (m_Events.Count + SequenceLength - 1);
                if (MissingEvents == 0)
                {
                  // A wrapped ring always ends at slot m_Depth, so the last index gives the depth
                  // the files were written with.
                  if (m_Depth < lastEventIndex)
                  {
                    // If the requested depth cannot hold the stored events, the old depth is kept
                    // and nothing is renumbered.
                    if (m_Depth < m_Events.Count)
                    {
                      Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp("<NgcEventsFifo/>: FIFO {0} ({1} existing elements, type=Loop) cannot be sized down to {2}.", Name, lastEventIndex, m_Depth));
                      m_Depth = lastEventIndex;
                    }
                    else
                    {
                      somethingHasBeenRepaired = true;
                      Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp("<NgcEventsFifo/>: FIFO {0} ({1} existing elements, type=Loop) will be sized down from {2} to {3}.", Name, m_Events.Count, lastEventIndex, m_Depth));
                    }
                  }
                  else
                  {
                    // When the requested depth is bigger than the stored one, the upper part is
                    // moved up in the Loop repair below.
                    if (m_Depth == lastEventIndex)
                    {
                      if (m_Depth == m_Events.Count)
                        Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp("<NgcEventsFifo/>: FIFO {0} is full. {1} elements restored, type=Loop.", Name, m_Depth));
                      else
                        Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp("<NgcEventsFifo/>: FIFO {0} successfully restored. Space for {1} elements, containing {2}, type=Loop.", Name, m_Depth, m_Events.Count));
                    }
                    else
                    {
                      somethingHasBeenRepaired = true;
                      Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp("<NgcEventsFifo/>: FIFO {0} ({1} existing elements, type=Loop) will be sized up from {2} to {3}.", Name, m_Events.Count, lastEventIndex, m_Depth));
                    }
                  }
                }
                else
                {
                  // Indexes missing at the start or inside the run cannot be told apart from a
                  // wrap, so the queue is rebuilt by content.
                  m_FifoDirty = true;
                  somethingHasBeenRepaired = true;
                  m_Type = EType.Bad;
                  Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp("<NgcEventFifo/>: FIFO {0}: {1} element(s) missing.", Name, MissingEvents));
                }
              }
              else
              {
                // A second gap means the files fit neither layout.
                m_FifoDirty = true;
                somethingHasBeenRepaired = true;
                m_Type = EType.Bad;
                Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp("<NgcEventFifo/>: FIFO {0}: Unexpected sequence type.", Name));
              }
            }
          }
          // Reached when there was no gap or the scan was skipped, and also for a dirty queue.
          if(m_Type == EType.Simple)
          {
            m_ExtractIndex = m_Events[0].Index;
            // The contiguous run ends just before the insert index, so newfifodepth is the last
            // stored index.
            m_InsertIndex = m_ExtractIndex + m_Events.Count;
            var newfifodepth = m_InsertIndex - 1;
            // Example: depth 5 with indexes 2..5 gives extract 2, insert 6 and newfifodepth 5,
            // which falls to the equality branch, and insert wraps to 0.
            if (newfifodepth > m_Depth)
            {
              // A run that fits after being renumbered from 0 is marked for repair.
              if (m_Events.Count <= m_Depth)
              {
                somethingHasBeenRepaired = true;
                Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp("<NgcEventsFifo/>: FIFO {0} ({1} existing elements, type=Simple) is going to be sized down.", Name, m_Events.Count));
              }
              else
              {
                Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp("<NgcEventsFifo/>: FIFO {0} successfully reloaded. It has not been sized down to {1} as required, but is full up: {2} elements (type=Simple).", Name, m_Depth, m_Events.Count));
                // The run is larger than the requested depth, so the depth grows to its last index
                // and the next insert wraps to slot 0.
                m_Depth = newfifodepth;
                m_InsertIndex = 0;
              }
            }
            else
            {
              // The run ends exactly at the last slot, so the next insert wraps to 0; EventsQty
              // then gives 0 - 2 + 6 = 4 for the example above.
              if (newfifodepth == m_Depth)
                m_InsertIndex = 0;
              Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp("<NgcEventsFifo/>: FIFO {0} successfully reloaded. Space for {1} elements, containing {2}, type=Simple.", Name, m_Depth, m_Events.Count));
            }
          }
        }
        else
        {
          // An empty queue starts both indexes at slot 0.
          m_ExtractIndex = m_InsertIndex = 0;
          m_Type = EType.Empty;
          Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp("<NgcEventsFifo/>: FIFO {0} initialized as empty. Space for {1} elements.", Name, m_Depth));
        }
        if (somethingHasBeenRepaired)
        {
          // The old files are deleted before renumbering, because changing Index renames an
          // element only in memory.
          _PurgeFifoFiles();
          switch (m_Type)
          {
            // The run is renumbered 0..n-1 in index order, so extract becomes 0 and insert becomes
            // n.
            case EType.Simple:
            {
              int n = 0;
              m_ExtractIndex = n;
              foreach (var elem in m_Events)
              {
                elem.Index = n++;
                elem.SaveImage(FolderName);
              }
              m_InsertIndex = n;
              Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp("<NgcEventsFifo/>: FIFO {0}: depth has been adjusted to {1} due to context restoration. Type=Simple.", Name, m_Depth));
              break;
            }
            case EType.Loop:
            {
              int lastEventIndex = m_Events[m_Events.Count - 1].Index;
              // fixup moves the part after the gap so that it ends at the new last slot; with
              // indexes 0,1,2,6,7 and depth 10, fixup is 3, so 6,7 become 9,10 and extract moves
              // from 6 to 9.
              var fixup = m_Depth - lastEventIndex;
              if (fixup != 0)
              {
                for (int i = 0; i < m_Events.Count; ++i)
                {
                  // Before the gap, list positions equal indexes starting at 0, so positions from
                  // m_InsertIndex onward are exactly the elements after the gap; every element is
                  // saved again because all files were purged.
                  if (i >= m_InsertIndex)
                  {
                    m_Events[i].Index += fixup;
                  }
                  m_Events[i].SaveImage(FolderName);
                }
                m_ExtractIndex += fixup;
              }
              Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp("<NgcEventsFifo/>: FIFO {0}: depth has been adjusted to {1} due to context restoration. Type=Loop.", Name, m_Depth));
              break;
            }
            case EType.Bad:
            {
              // With no usable numbering, the events are put in order by Date and then ExtKey,
              // renumbered from 0 and treated as a Simple run.
              int n = 0;
              m_ExtractIndex = n;
              m_Events.Sort(FifoElem.ByContent);
              foreach (var elem in m_Events)
              {
                elem.Index = n++;
                elem.SaveImage(FolderName);
              }
              m_InsertIndex = n;
              m_Type = EType.Simple;
              // The depth is only ever raised here, so every rebuilt event gets a slot.
              if (m_Depth < m_Events.Count)
              {
                m_Depth = m_Events.Count;
                Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp("<NgcEventsFifo/>: FIFO {0}: Depth has been reconstructed and adjusted to {1} due to context restoration. Type=Simple.", Name, m_Depth));
              }
              else
                Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp("<NgcEventsFifo/>: FIFO {0} has been reconstructed. Space for {1} elements, containing {2}. Type=Simple.", Name, m_Depth, m_Events.Count));
              break;
            }
          }
        }
        // Slots 0..m_Depth; EventsQty and Insert keep at least one slot empty, so equal insert and
        // extract indexes mean empty.
        m_Fifo = new FifoElem[m_Depth + 1];
        for (var i=0; i<m_Fifo.Length; ++i)
          m_Fifo[i] = null;
        foreach (var elem in m_Events)
          m_Fifo[elem.Index] = elem;
        // m_Events is only a loading list, and after this the ring array holds the elements;
        // _PurgeFifoFiles must not be called later.
        m_Events = null;
        // The snapshot is only needed while _Init runs and is removed once the ring is built.
        _ForgetBackup();
      }
    }

    /// <summary>
    /// Returns null when there is no snapshot or any part of it fails to load, which makes _Init
    /// fall back to scanning element files; it may also set m_FifoDirty from the snapshot.
    /// </summary>
    private List<FifoElem> _LoadFifoFromBackup()
    {
      List<FifoElem> result = null;
      var doc = new XmlDocument();
      var backup = Path.Combine(FolderName, string.Format("{0}_fifo.xml", Name));
      if (File.Exists(backup))
      {
        try
        {
          doc.Load(backup);
          result = new List<FifoElem>();
          foreach (XmlElement xe in doc.DocumentElement.SelectNodes("FIFOELEM"))
          {
            if (xe != null)
            {
              int index = int.Parse(xe.GetAttribute("Index"));
              // The element's file name is rebuilt from its Index attribute, so the snapshot does
              // not store paths.
              string path = Path.Combine(FolderName, _FileName(index));
              result.Add(new FifoElem(path, xe));
            }
          }
          // A snapshot written without IsDirty leaves the flag as _Init set it.
          if (doc.DocumentElement.HasAttribute("IsDirty"))
          {
            m_FifoDirty = bool.Parse(doc.DocumentElement.GetAttribute("IsDirty"));
          }
          Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp("<NgcEventFifo/>: FIFO {0} restored from backup file {1}", Name, backup));
        }
        catch (XmlException e)
        {
          result = null;
          Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp("<NgcEventFifo/>: FIFO {0}: Cannot restore from backup file {1}: {2}", Name, backup, e.Message));
        }
        catch (Exception e)
        {
          result = null;
          Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp("<NgcEventFifo/>: FIFO {0}: Cannot restore from backup file {1}: {2}", Name, backup, e));
        }
      }
      else
      {
        Trace.WriteLineIf(m_Traqueur.TraceWarning, new Stamp("<NgcEventFifo/>: FIFO {0}: No backup file", Name));
      }
      return result;
    }

    /// <summary>
    /// Deletes the file of each element under its current Index, so it must run before any Index
    /// changes.
    /// </summary>
    private void _PurgeFifoFiles()
    {
      foreach (var elem in m_Events)
        elem.DeleteFile(FolderName);
    }

    private static string m_FifoEmptyDoc = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                           "<NGCEVENTFIFO />";

    /// <summary>
    /// Shared trace switch, also used by FifoElem for its save and delete errors.
    /// </summary>
    private static TraceSwitch m_Traqueur = TraqueSwitch.GetSwitch("NgcEvents", TraceLevel.Warning);

    #endregion
    //-------------------------------------------------------------------
    #region Service externe

    public INgcEvent Extract()
    {
      INgcEvent evt = null;
      lock (m_Locker)
      {
        try
        {
          // An empty slot at the extract position means the queue is empty, and null is returned.
          var elem = m_Fifo[ExtractIndex];
          if (elem != null)
          {
            // The slot is cleared and the index advanced (wrapping past m_Depth) before the file
            // is deleted, so a failed delete is traced by DeleteFile but still removes the event
            // from the queue.
            m_Fifo[ExtractIndex++] = null;
            evt = elem.Event;
            elem.DeleteFile(FolderName);
          }
        }
        catch (Exception e)
        {
          Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp("<NgcEventsFifo/>: FIFO {0}: Cannot extract event: {1} - {2}", Name, e.GetType(), e.Message));
        }
      }
      return evt;
    }

    public bool Insert(INgcEvent ev)
    {
      var result = false;
      if (ev != null)
      {
        lock (m_Locker)
        {
          // The limit is m_Depth even though the ring has m_Depth + 1 slots, so a full ring never
          // makes insert catch up with extract.
          if (EventsQty >= m_Depth)
            return result;
          try
          {
            // The file is named after the slot the event will take.
            var elem = new FifoElem(Path.Combine(FolderName, _FileName(InsertIndex)), ev);
            // The file is written before the slot is filled, so an event whose file cannot be
            // written never enters the ring.
            if (elem.SaveImage(FolderName))
            {
              m_Fifo[InsertIndex++] = elem;
              result = true;
            }
          }
          catch (Exception e)
          {
            Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp("<NgcEventsFifo/>: FIFO {0}: Cannot insert event: {1} - {2}", Name, e.GetType(), e.Message));
          }
        }
      }
      return result;
    }

    public INgcEvent ReadButDontExtract()
    {
      INgcEvent evt = null;
      lock (m_Locker)
      {
        // Returns the oldest event without removing it, or null when the queue is empty.
        if (EventsQty <= 0)
          return evt;
        try
        {
          return m_Fifo[ExtractIndex].Event;
        }
        catch (Exception e)
        {
          Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp("<NgcEventsFifo/>: FIFO {0}: Cannot consult event: {1} - {2}", Name, e.GetType(), e.Message));
          return evt;
        }
      }
    }

    public int EventsQty
    {
      get
      {
        int val = 0;
        lock (m_Locker)
        {
          if (m_Fifo != null)
          {
            // The difference wraps around the m_Depth + 1 slots; with depth 5, insert 1 and
            // extract 4, the result is 1 - 4 + 6 = 3. It stays 0 while m_Fifo is not yet built.
            val = m_InsertIndex - m_ExtractIndex;
            if (val < 0)
              val += m_Depth + 1;
          }
        }
        return val;
      }
    }

    #endregion
    #region Données

    public string Name
    {
      get { return m_FifoName; }
    }

    /// <summary>
    /// Resolved lazily as DataFolder/NgcEvents/Name and created if absent; it stays null and is
    /// retried on the next access when Name is empty, a setting is missing or an error occurs.
    /// </summary>
    private string FolderName
    {
      get
      {
        if (m_FolderName == null)
        {
          try
          {
            if (!string.IsNullOrEmpty(Name))
            {
              string dataFolder = null;
              using (NgvSettings ngvSettings = NgvSettings.GetSettings(false))
              {
                // The data folder is read under the component named by MasterComponentName, not
                // under a fixed key.
                var masterCompName = ngvSettings.GetValue("MasterComponentName");
                if (!string.IsNullOrEmpty(masterCompName))
                  dataFolder = ngvSettings.GetValue(masterCompName, "DataFolder");
              }
              if (!string.IsNullOrEmpty(dataFolder))
              {
                var fifoFolder = Path.Combine(Path.GetFullPath(dataFolder), "NgcEvents");
                m_FolderName = Path.Combine(fifoFolder, Name);
                if (!Directory.Exists(m_FolderName))
                  Directory.CreateDirectory(m_FolderName);
                Trace.WriteLineIf(m_Traqueur.TraceInfo, new Stamp("<NgcEventFifo/>: FIFO {0}: Folder is {1}", Name, m_FolderName));
              }
            }
          }
          catch (Exception e)
          {
            Trace.WriteLineIf(m_Traqueur.TraceError, new Stamp("<NgcEventFifo/>: FIFO {0}: Cannot initialize folder: {1}", Name, e));
          }
        }
        return m_FolderName;
      }
    }
    
    private int InsertIndex
    {
      get
      {
        return m_InsertIndex;
      }
      set
      {
        // this is supposed to be +1, since inserting is always at the end of the FIFO.
        if (value == m_InsertIndex + 1)
        {
          // Past the last slot the index wraps: the old value must then be m_Depth, so m_Depth -
          // m_Depth gives 0.
          if(value <= m_Depth)
            m_InsertIndex = value;
          else
            m_InsertIndex -= m_Depth;
          // m_PeakFifoIndex records the highest count reached after an insert.
          var count = m_InsertIndex - m_ExtractIndex;
          if (count < 0)
            count += m_Depth + 1;
          if (count > m_PeakFifoIndex)
            m_PeakFifoIndex = count;
        }
      }
    }
    
    private int ExtractIndex
    {
      get { return m_ExtractIndex; }
      set
      {
        {
          // this is supposed to be +1, since extracting is always at the start of the FIFO.
          if (value == m_ExtractIndex + 1)
          {
            // Wraps the same way as InsertIndex, from m_Depth back to 0.
            if(value <= m_Depth)
              m_ExtractIndex = value;
            else
              m_ExtractIndex -= m_Depth;
          }
        }
      }
    }
    
    /// <summary>
    /// Guards the indexes, the ring array and the files against concurrent callers.
    /// </summary>
    private object m_Locker = new object();

    #endregion
    //-------------------------------------------------------------------
    #region internal types

    private class FifoElem
    {
      private string m_FileName;
      private string m_FifoName;
      private string m_FolderName;
      private int    m_Index;
      private INgcEvent m_Event;
      private DateTimeOffset m_EventDate;
      private int m_EventExtKey;

      public FifoElem(string fileName)
      {
        // Every constructor takes the slot index and the queue name from the file name, and the
        // folder from its directory part.
        m_FileName = Path.GetFileName(fileName);
        m_Index    = _InitIndex(fileName);
        m_FifoName = _InitFifoName(fileName);
        m_FolderName = Path.GetDirectoryName(fileName);
        // Reads and parses the element file; an unparsable Date or ExtKey throws, which _Init
        // treats as an invalid file.
        var parsedEvent = new NgcEvent(File.ReadAllText(fileName));
        m_Event = parsedEvent;
        // Date and ExtKey are kept only for the ByContent order used when a Bad queue is rebuilt.
        m_EventDate = DateTimeOffset.Parse(parsedEvent.GetValue("Date"));
        m_EventExtKey = int.Parse(parsedEvent.GetValue("ExtKey"));
      }

      public FifoElem(string fileName, INgcEvent ev)
      {
        m_FileName = Path.GetFileName(fileName);
        m_Index    = _InitIndex(fileName);
        m_FifoName = _InitFifoName(fileName);
        m_FolderName = Path.GetDirectoryName(fileName);
        m_Event = ev;
        m_EventDate = DateTimeOffset.Parse(ev.GetValue("Date"));
        m_EventExtKey = int.Parse(ev.GetValue("ExtKey"));
      }

      public FifoElem(string fileName, XmlElement elem)
      {
        m_FileName = Path.GetFileName(fileName);
        m_Index = _InitIndex(fileName);
        m_FifoName = _InitFifoName(fileName);
        m_FolderName = Path.GetDirectoryName(fileName);
        // Builds the event from the NGCEVENT child of a snapshot FIFOELEM.
        var parsedEvent = new NgcEvent(elem.SelectSingleNode("NGCEVENT") as XmlElement);
        m_Event = parsedEvent;
        m_EventDate = DateTimeOffset.Parse(parsedEvent.GetValue("Date"));
        m_EventExtKey = int.Parse(parsedEvent.GetValue("ExtKey"));
      }

      private string _FileName(int index)
      {
        return string.Format("{0}_Elem_X{1}.xml", m_FifoName, index.ToString("D4"));
      }

      private string _InitFifoName(string fileName)
      {
        // Text before the first "_Elem", such as "Q" from "Q_Elem_X0012.xml"; the result is empty
        // when the marker is missing or at the start.
        var result = string.Empty;
        if (!string.IsNullOrEmpty(fileName))
        {
          string simpleFileName = Path.GetFileNameWithoutExtension(fileName);
          int index = simpleFileName.IndexOf("_Elem");
          if (index > 0)
            result = simpleFileName.Substring(0, index);
        }
        return result;
      }

      private int _InitIndex(string fileName)
      {
        int result = -1;
        if (!string.IsNullOrEmpty(fileName))
        {
          string simpleFileName = Path.GetFileNameWithoutExtension(fileName);
          // The number after the first "_X" is parsed, so "Q_Elem_X0012" gives 12; a name without
          // "_X" gives -1, and a non-numeric tail throws.
          int index = simpleFileName.IndexOf("_X");
          if (index >= 0)
          {
            index += "_X".Length;
            result = int.Parse(simpleFileName.Substring(index));
          }
        }
        return result;
      }

      /// <summary>
      /// The event's XML is re-parsed and imported so that it can become a child of the snapshot
      /// document.
      /// </summary>
      public void AppendToXml(XmlDocument doc)
      {
        var elem = doc.CreateElement("FIFOELEM");
        if (elem != null)
        {
          elem.SetAttribute("Index", m_Index.ToString());
          var fragment = new XmlDocument();
          fragment.LoadXml(m_Event.ToXml());
          var imported = fragment.SelectSingleNode("//NGCEVENT") as XmlElement;
          var child = doc.ImportNode(imported, true) as XmlElement;
          elem.AppendChild(child);
          doc.DocumentElement.AppendChild(elem);
        }
      }

      /// <summary>
      /// A file that is already missing counts as success; only an exception returns false.
      /// </summary>
      public bool DeleteFile(string folder)
      {
        bool result;
        try
        {
          var path = Path.Combine(folder, m_FileName);
          if (File.Exists(path))
          {
            File.Delete(path);
          }
          result = true;
        }
        catch (Exception e)
        {
          result = false;
          Trace.WriteLineIf(NgcEventFifo.m_Traqueur.TraceError, new Stamp("<NgcEventsFifo/>: Cannot remove file {0}: {1} - {2}", m_FileName, e.GetType(), e.Message));
        }
        return result;
      }

      /// <summary>
      /// Writes the event XML under the current file name in the given folder and returns false on
      /// any error.
      /// </summary>
      public bool SaveImage(string folder)
      {
        try
        {
          var path = Path.Combine(folder, m_FileName);
          var doc = new XmlDocument();
          doc.LoadXml(m_Event.ToXml());
          doc.Save(path);
          return true;
        }
        catch (Exception e)
        {
          Trace.WriteLineIf(NgcEventFifo.m_Traqueur.TraceError, new Stamp("<NgcEventsFifo/>: Cannot save {0}: {1} - {2}", m_FileName, e.GetType(), e.Message));
          return false;
        }
      }

      public static IComparer<FifoElem> ByIndex
      {
        get { return new _byIndex(); }
      }

      public static IComparer<FifoElem> ByContent
      {
        get { return new _byContent(); }
      }

      public int Index
      {
        get { return m_Index; }
        // Only the file name changes; the old file stays on disk until DeleteFile runs under the
        // old name, and a new file appears only after SaveImage.
        set
        {
          m_FileName = _FileName(value);
          m_Index = value;
        }
      }

      public INgcEvent Event
      { get { return m_Event; } }

      class _byContent : IComparer<FifoElem>
      {
        public int Compare(FifoElem x, FifoElem y)
        {
          // Orders by event date first, and uses ExtKey to break ties between events with the same
          // date.
          var cmpDate = x.m_EventDate - y.m_EventDate;
          if (cmpDate > TimeSpan.Zero)
            return 1;
          if (cmpDate < TimeSpan.Zero)
            return -1;
          if (x.m_EventExtKey > y.m_EventExtKey)
            return 1;
          if (x.m_EventExtKey < y.m_EventExtKey)
            return -1;
          return 0;
        }
      }

      class _byIndex : IComparer<FifoElem>
      {
        public int Compare(FifoElem x, FifoElem y)
        {
          if (x.m_Index > y.m_Index)
            return 1;
          if (x.m_Index < y.m_Index)
            return -1;
          return 0;
        }
      }
    }

    /// <summary>
    /// Layout of the stored queue found by _Init; Bad is always rebuilt as Simple before the ring
    /// is used.
    /// </summary>
    private enum EType { Empty, Simple, Loop, Bad }
    
    #endregion
    //-------------------------------------------------------------------
    #region internal data

    private int m_InsertIndex;
    /// <summary>
    /// Largest number of queued events seen after an insert.
    /// </summary>
    private int m_PeakFifoIndex;
    private int m_ExtractIndex;
    private List<FifoElem> m_Events;
    /// <summary>
    /// Starts as Simple, and _Init replaces it on every load.
    /// </summary>
    private EType m_Type = EType.Simple;
    private bool m_FifoDirty;
    /// <summary>
    /// Ring storage indexed by slot number, where a null entry is a free slot.
    /// </summary>
    private FifoElem[] m_Fifo;
    private string m_FolderName;
    private string m_FifoName;
    private int m_Depth;

    #endregion
   }
}
