/*
 * Keeps a bounded first-in first-out queue of IXmlable items in which each element also lives as
 * its own XML file in a per-queue folder, so the queue can be rebuilt after a restart. Elements
 * sit in a ring array of Capacity+1 slots addressed by an insert index and an extract index.
 * Insert writes the file before taking a slot, Extract frees the slot and deletes the file, and
 * one lock guards the array and both indices. At construction and on Clear, Init resets the
 * indices and Load rebuilds the ring from a single backup file or by scanning element files. Load
 * reads the gaps between stored indices to tell a straight run from a wrapped one, and renumbers
 * files when the capacity changes or the sequence is broken.
 */
namespace Cyravo.CymeVo
  {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Xml;
  using System.Diagnostics;

  using Cyravo.Ngv.Traqueur;

  #pragma warning disable

  /// <summary>
  /// T must be able to write itself as XML; the factory turns stored XML back into T, and the
  /// comparer is used only to order a broken sequence during Load.
  /// </summary>
  public class FifoPersist<T>
      :IFifoPatchable<T>
    where T : IXmlable
    {
    /// <summary>
    /// Name, Folder, the factory, the comparer and the trace switch are all set before Init because
    /// Load reads them. The capacity given here is a request that Load may raise to fit what is
    /// already stored. Folder is a subfolder named after the queue inside the given folder. An
    /// error while rewriting element files during Load propagates out of the constructor.
    /// </summary>
    public FifoPersist(string folder, string fifoName, int capacity, IFactoryFromXml<T> fabric, IComparer<T> customComparer, bool mustClean)
      {
      _Locker = new object();
      Folder = Path.Combine(folder, fifoName);
      Name = fifoName;
      _CustomFabric = fabric;
      _CustomComparer = customComparer;
      // Only a positive capacity is accepted; zero or a negative value throws before any folder is
      // created or file touched.
      if (0 < capacity)
        {
        Capacity = capacity;
        _Traqueur = TraqueSwitch.GetSwitch("FIFO" + Name, TraceLevel.Warning);
        Init(mustClean);
        }
      else
        {
        throw new ArgumentOutOfRangeException("Fifo capacity must belong to [1, 10000]");
        }
      }

    #region Public properties
    public int Capacity
      { get; private set; }

    public string Name
      { get; private set; }

    /// <summary>
    /// Distance from the extract index forward to the insert index around the ring of Capacity+1
    /// slots, so it runs from 0 to Capacity. Example: Capacity 4, insert 1, extract 3 gives 1-3 =
    /// -2, plus 5, so 3 items. It reads 0 until Load has built Table. The lock is re-entrant, so
    /// Insert can call it while already holding the lock.
    /// </summary>
    public int Count
      {
      get
        {
        int lResult = 0;
        lock (_Locker)
          {
          if (Table != null)
            {
            lResult = _InsertIndex - _ExtractIndex;
            if (lResult < 0) lResult += Capacity + 1;
            }
          }
        return lResult;
        }
      }
    #endregion

    public void Clear()
      {
      // Empties the queue and forgets its files, as a new start with mustClean would.
      Init(true);
      }

    /// <summary>
    /// Returns default(T) and leaves the indices alone when the slot at the extract index is empty,
    /// as it is when the queue is empty. Otherwise the slot is cleared and the index advanced
    /// before the file named after the element's index is deleted. Any exception is traced and
    /// yields default(T).
    /// </summary>
    public T Extract()
      {
      T lResult = default(T);
      lock (_Locker)
        {
        try
          {
          FifoElem<T> lElem = Table[ExtractIndex];
          if (lElem != null)
            {
            // The post-increment stores null into the old slot while the setter moves the index
            // one step, wrapping past Capacity to 0.
            Table[ExtractIndex++] = null;
            lResult = lElem.PayLoad;
            DeleteFile(FileName(lElem.Index));
            }
          }
        catch (Exception e)
          {
          Trace.WriteLineIf(_Traqueur.TraceError, new Stamp("<FifoPersist/>: FIFO {0}: Cannot extract event: {1} - {2}", Name, e.GetType(), e.Message));
          }
        }
      return lResult;
      }

    /// <summary>
    /// Returns false for a null payload, for a full queue (Count equal to Capacity) or for a failed
    /// write. The element's file is written first, and only then is the element placed in the slot
    /// and the insert index advanced, so a failed save leaves the ring unchanged.
    /// </summary>
    public bool Insert(T payLoad)
      {
      bool lResult = false;
      if (payLoad != null)
        {
        lock (_Locker)
          {
          if (Count < Capacity)
            {
            try
              {
              // FifoElem takes its index from the digits after _X in the generated file name,
              // which here is the current insert slot.
              FifoElem<T> lElem = new FifoElem<T>(Path.Combine(Folder, FileName(InsertIndex)), payLoad);
              lElem.SaveImage(Folder);
              Table[InsertIndex++] = lElem;
              lResult = true;
              }
            catch (Exception e)
              {
              Trace.WriteLineIf(_Traqueur.TraceError, new Stamp("<FifoPersist/>: FIFO {0}: Cannot insert event: {1} - {2}", Name, e.GetType(), e.Message));
              }
            }
          }
        }
      return lResult;
      }

    /// <summary>
    /// Peeks at the item that many positions behind the head, 0 being the next to be extracted,
    /// without changing anything. An index outside 0..Count-1 or any exception gives default(T).
    /// </summary>
    public T ReadButDontExtract(int index)
      {
      T lResult = default(T);
      lock (_Locker)
        {
        try
          {
          if (index >= 0 && Count > index)
            {
            int ind = ExtractIndex + index;
            // Wraps the slot around the ring. Example: Capacity 4, extract index 3, index 2 gives
            // slot 5, minus 5, so slot 0.
            if (ind > Capacity) ind -= Capacity + 1;
            FifoElem<T> lElem = Table[ind];
            if (lElem != null)
              {
              lResult = lElem.PayLoad;
              }
            }
          }
        catch (Exception e)
          {
          Trace.WriteLineIf(_Traqueur.TraceError, new Stamp("<FifoPersist/>: FIFO {0}: Cannot ReadButNotExtract event: {1} - {2}", Name, e.GetType(), e.Message));
          }
        }
      return lResult;
      }

    /// <summary>
    /// Replaces the item at a position counted from the head, as in ReadButDontExtract, and
    /// rewrites the file of that same slot, so the indices and Count stay as they were. Unlike the
    /// other public methods it does not catch exceptions from the save; if the save throws, the
    /// slot keeps its old element.
    /// </summary>
    public bool Update(int index, T newValue)
      {
      bool lResult = false;
      if (newValue != null)
        {
        lock (_Locker)
          {
          if (index >= 0 && Count > index)
            {
            int ind = ExtractIndex + index;
            if (ind > Capacity) ind -= Capacity + 1;
            FifoElem<T> lElem = Table[ind];
            // The file name comes from the resolved slot, so the new payload overwrites that
            // slot's existing file.
            FifoElem<T> lNewElem = new FifoElem<T>(Path.Combine(Folder, FileName(ind)), newValue);
            lNewElem.SaveImage(Folder);
            Table[ind] = lNewElem;
            lResult = true;
            }
          }
        }
      return lResult;
      }

    #region Private properties
    private TraceSwitch _Traqueur;

    /// <summary>
    /// Ring of Capacity+1 slots, rebuilt by each Load; null until the first Load ends, and null in
    /// every free slot.
    /// </summary>
    private FifoElem<T>[] Table
      { get; set; }

    private string Folder
      { get; set; }

    /// <summary>
    /// The setter accepts only a one-step advance and ignores any other value; past slot Capacity
    /// it wraps to 0. Each advance also stores the new Count in _PeakFifoIndex when it is the
    /// highest yet.
    /// </summary>
    private int InsertIndex
      {
      get
        {
        return _InsertIndex;
        }
      set
        {
        if (value == _InsertIndex + 1)
          {
          _InsertIndex = value;
          if (_InsertIndex > Capacity) _InsertIndex -= Capacity + 1;
          int lCount = _InsertIndex - _ExtractIndex;
          if (lCount < 0) lCount += Capacity + 1;
          if (lCount > _PeakFifoIndex) _PeakFifoIndex = lCount;
          }
        }
      }

    /// <summary>
    /// Same one-step, wrap-at-Capacity rule as InsertIndex, without the peak tracking.
    /// </summary>
    private int ExtractIndex
      {
      get
        {
        return _ExtractIndex;
        }
      set
        {
        if (value == _ExtractIndex + 1)
          {
          _ExtractIndex = value;
          if (_ExtractIndex > Capacity) _ExtractIndex -= Capacity + 1;
          }
        }
      }
    #endregion

    #region Private fields
    private int _InsertIndex;
    /// <summary>
    /// Highest Count reached after an insert since the last Init.
    /// </summary>
    private int _PeakFifoIndex;
    private int _ExtractIndex;
    /// <summary>
    /// Single lock for Table, both indices and Load; every public method that reads or changes the
    /// ring takes it.
    /// </summary>
    private object _Locker;
    private IComparer<T> _CustomComparer;
    private IFactoryFromXml<T> _CustomFabric;
    #endregion

    #region Private Methods
    /// <summary>
    /// Creates the queue folder when missing, zeroes both indices and the peak, then rebuilds
    /// everything through Load. With mustClean true, all element files and the backup are deleted
    /// first, so the queue starts empty.
    /// </summary>
    private void Init(bool mustClean)
      {
      lock (_Locker)
        {
        if (!Directory.Exists(Folder))
          {
          Directory.CreateDirectory(Folder);
          }
        _InsertIndex = 0;
        _PeakFifoIndex = 0;
        _ExtractIndex = 0;
        Load(mustClean);
        }
      }

    /// <summary>
    /// Rebuilds Table and the indices from disk, using the backup file when it can be read and the
    /// element files in Folder otherwise. The stored indices are sorted and classified as Empty,
    /// Simple, Loop or Bad, and the capacity may be raised to hold them. When files must change,
    /// they are renumbered and rewritten before Table is filled, and the backup is deleted last.
    /// </summary>
    private void Load(bool mustClean)
      {
      lock (_Locker)
        {
        if (mustClean)
          {
          ForgetFifoFiles();
          ForgetBackup();
          }
        bool hasTransformed = false;
        bool hasError = false;
        EType lType = EType.Simple;
        // Null means no usable backup: absent, unreadable or without any element.
        List<FifoElem<T>> lBackup = _LoadFifoFromBackup();
        if (lBackup == null)
          {
          lBackup = new List<FifoElem<T>>();
          // Any unreadable file is deleted and marks the load as erroneous. That skips gap
          // analysis and renumbers the rest on the Simple path.
          string[] lFileNames = Directory.GetFiles(Folder, Name + "*_X*.xml");
          for (int i = 0; i < lFileNames.Length; i++)
            {
            string fichier = lFileNames[i];
            try
              {
              lBackup.Add(new FifoElem<T>(_CustomFabric, fichier));
              }
            catch (Exception e)
              {
              hasError = true;
              hasTransformed = true;
              try
                {
                File.Delete(fichier);
                Trace.WriteLineIf(_Traqueur.TraceError, new Stamp("<FifoPersist/>: FIFO {0}: Removing invalid file {1}: {2} - {3}", Name, fichier, e.GetType(), e.Message));
                }
              catch (Exception ee)
                {
                Trace.WriteLineIf(_Traqueur.TraceError, new Stamp("<FifoPersist/>: FIFO {0}: Cannot remove invalid file {1}: {2} - {3}", Name, fichier, ee.GetType(), ee.Message));
                }
              }
            }
          // The backup taken from the scanned files stays on disk until the end of Load, so if
          // Load stops before then, the next Load starts from it rather than from element files
          // that may already have been renamed.
          _BackupFifo(lBackup);
          }
        else
          {
          // With a backup, every element file is deleted and rewritten from it, so the folder
          // matches the backup; a failed write rethrows and aborts Load with the backup still
          // present.
          ForgetFifoFiles();
          try
            {
            foreach (FifoElem<T> elem in lBackup) elem.SaveImage(Folder);
            }
          catch (Exception e)
            {
            Trace.WriteLineIf(_Traqueur.TraceError, new Stamp("<FifoPersist/>: FIFO {0}: Cannot save fifo element: {1} - {2}", Name, e.GetType(), e.Message));
            throw;
            }
          }
        if (lBackup.Count > 0)
          {
          // Sorting by stored index lets the gaps between neighbours be measured.
          lBackup.Sort(FifoElem<T>.ByIndex);
          _ExtractIndex = lBackup[0].Index;
          // From here, _InsertIndex 0 marks that no gap has been found yet.
          _InsertIndex = 0;

          // The first gap makes the sequence a Loop: the part before the gap ends just before the
          // insert slot, and the part after it begins at the extract slot. A second gap makes it
          // Bad.
          for (int ind = 0; !hasError && ind + 1 < lBackup.Count; ind++)
            {
            int nbTrouNextElem = lBackup[ind + 1].Index - lBackup[ind].Index - 1;
            if (nbTrouNextElem > 0)
              {
              if (_InsertIndex == 0)
                {
                lType = EType.Loop;
                _InsertIndex = lBackup[ind].Index + 1;
                _ExtractIndex = _InsertIndex + nbTrouNextElem;
                int indMaxtmp = lBackup[lBackup.Count - 1].Index;
                // With the lowest index at 0 and one gap of nbTrouNextElem slots, the highest
                // index equals Count + gap - 1, so this is 0. Example: indices 0,1,3,4 have gap 1
                // and highest 4, and 4-(4+1-1) = 0. Any other value, such as a run not starting at
                // 0, marks the sequence Bad.
                int nbelemmanquants = indMaxtmp - (lBackup.Count + nbTrouNextElem - 1);
                if (nbelemmanquants == 0)
                  {
                  // The stored ring ended at slot indMaxtmp. A smaller requested capacity is kept
                  // only if all elements fit; otherwise the capacity becomes indMaxtmp and nothing
                  // is renumbered. A larger one is taken, and the files are shifted further down.
                  if (Capacity < indMaxtmp)
                    {
                    if (Capacity < lBackup.Count)
                      {
                      // Il y a plus d'éléments que la capacité actuelle : on garde celle de l'anneau
                      Trace.WriteLineIf(_Traqueur.TraceWarning, new Stamp("<FifoPersist/>: FIFO {0} ({1} existing elements, type=Loop) cannot be sized down to {2}.", Name, indMaxtmp, Capacity));
                      Capacity = indMaxtmp;
                      }
                    else
                      {
                      hasTransformed = true;
                      Trace.WriteLineIf(_Traqueur.TraceWarning, new Stamp("<FifoPersist/>: FIFO {0} ({1} existing elements, type=Loop) will be sized down from {2} to {3}.", Name, lBackup.Count, indMaxtmp, Capacity));
                      }
                    }
                  else if (Capacity == indMaxtmp)
                    {
                    if (Capacity == lBackup.Count)
                      {
                      // Il y a tout ce qu'il faut : on ne fait rien
                      Trace.WriteLineIf(_Traqueur.TraceWarning, new Stamp("<FifoPersist/>: FIFO {0} is full. {1} elements restored, type=Loop.", Name, Capacity));
                      }
                    else
                      {
                      // Il y a tout ce qu'il faut : on ne fait rien
                      Trace.WriteLineIf(_Traqueur.TraceWarning, new Stamp("<FifoPersist/>: FIFO {0} successfully restored. Space for {1} elements, containing {2}, type=Loop.", Name, Capacity, lBackup.Count));
                      }
                    }
                  else
                    {
                    // On prend la plus grande valeur
                    hasTransformed = true;
                    Trace.WriteLineIf(_Traqueur.TraceWarning, new Stamp("<FifoPersist/>: FIFO {0} ({1} existing elements, type=Loop) will be sized up from {2} to {3}.", Name, lBackup.Count, indMaxtmp, Capacity));
                    }
                  }
                else
                  {
                  hasError = true;
                  hasTransformed = true;
                  lType = EType.Bad;
                  Trace.WriteLineIf(_Traqueur.TraceError, new Stamp("<FifoPersist/>: FIFO {0}: {1} element(s) missing.", Name, nbelemmanquants));
                  }
                }
              else
                {
                // Bad
                hasError = true;
                hasTransformed = true;
                lType = EType.Bad;
                Trace.WriteLineIf(_Traqueur.TraceError, new Stamp("<FifoPersist/>: FIFO {0}: Unexpected sequence type.", Name));
                }
              }
            }

          // No gap was found, or a file could not be read; the elements are treated as one run
          // starting at the lowest index.
          if (lType == EType.Simple)
            {
            _ExtractIndex = lBackup[0].Index;
            _InsertIndex = _ExtractIndex + lBackup.Count; // /!\ Potentiel dépassement au niveau de la capacité
            int n = _InsertIndex - 1;
            // n is the last slot the run uses; above Capacity it lies outside the requested ring.
            // If the items still fit, they are renumbered from 0 further down; otherwise the
            // capacity is raised.
            if (n > Capacity)
              {
              if (lBackup.Count <= Capacity)
                {
                // Cas possible
                hasTransformed = true;
                Trace.WriteLineIf(_Traqueur.TraceWarning, new Stamp("<FifoPersist/>: FIFO {0} ({1} existing elements, type=Simple) is going to be sized down.", Name, lBackup.Count));
                }
              else
                {
                Trace.WriteLineIf(_Traqueur.TraceWarning, new Stamp("<FifoPersist/>: FIFO {0} successfully reloaded. It has not been sized down to {1} as required, but is full up: {2} elements (type=Simple).", Name, Capacity, lBackup.Count));
                // Capacity grows to the highest stored index, or to the element count when the run
                // starts at slot 0, so one slot stays free. The next insert slot follows the run,
                // wrapping to 0 past the last slot.
                Capacity = Math.Max(n, lBackup.Count);
                _InsertIndex = (n + 1) % (Capacity + 1);
                }
              }
            else
              {
              // A run ending on the last slot wraps its next insert to slot 0. Example: indices
              // 2,3,4 with Capacity 4 give insert 5, reset to 0.
              if (n == Capacity)
                {
                _InsertIndex = 0;
                }
              Trace.WriteLineIf(_Traqueur.TraceWarning, new Stamp("<FifoPersist/>: FIFO {0} successfully reloaded. Space for {1} elements, containing {2}, type=Simple.", Name, Capacity, lBackup.Count));
              }
            }
          }
        else
          {
          // Fifo is empty
          _InsertIndex = _ExtractIndex = 0;
          lType = EType.Empty;
          Trace.WriteLineIf(_Traqueur.TraceInfo, new Stamp("<FifoPersist/>: FIFO {0} initialized as empty. Space for {1} elements.", Name, Capacity));
          }

        if (hasTransformed)
          {
          // Old files are deleted under their current indices before any index changes, since the
          // Index setter only renames the element in memory and SaveImage then writes the new
          // name.
          PurgeFifoFiles(lBackup);
          switch (lType)
            {
            case EType.Simple:
              // Simple: renumbers the elements from 0 in index order, so extract is 0 and insert
              // is the element count; the capacity is not changed in this case.
              int j = 0;
              _ExtractIndex = j;
              foreach (FifoElem<T> elem in lBackup)
                {
                elem.Index = j++;
                try
                  {
                  elem.SaveImage(Folder);
                  }
                catch (Exception e)
                  {
                  Trace.WriteLineIf(_Traqueur.TraceError, new Stamp("<FifoPersist/>: FIFO {0}: Cannot save fifo element: {1} - {2}", Name, e.GetType(), e.Message));
                  throw;
                  }
                }
              _InsertIndex = j;
              Trace.WriteLineIf(_Traqueur.TraceWarning, new Stamp("<FifoPersist/>: FIFO {0}: depth has been adjusted to {1} due to context restoration. Type=Simple.", Name, Capacity));
              break;
            case EType.Loop:
              // Loop: the part after the gap is moved so its highest index lands on slot Capacity,
              // keeping the run before the gap in place. List position k equals the stored index
              // in that first part, so positions from _InsertIndex on form the second part.
              // Example: indices 0,1,3,4 with Capacity 6 give delta 2, moving 3,4 to 5,6 and the
              // extract index from 3 to 5.
              int indMaxtmp = lBackup[lBackup.Count - 1].Index;
              int delta = Capacity - indMaxtmp;
              if (delta != 0)
                {
                for (int k = 0; k < lBackup.Count; k++)
                  {
                  if (k >= _InsertIndex) lBackup[k].Index += delta;
                  try
                    {
                    lBackup[k].SaveImage(Folder);
                    }
                  catch (Exception e)
                    {
                    Trace.WriteLineIf(_Traqueur.TraceError, new Stamp("<FifoPersist/>: FIFO {0}: Cannot save fifo element: {1} - {2}", Name, e.GetType(), e.Message));
                    throw;
                    }
                  }
                _ExtractIndex += delta;
                }
              Trace.WriteLineIf(_Traqueur.TraceWarning, new Stamp("<FifoPersist/>: FIFO {0}: depth has been adjusted to {1} due to context restoration. Type=Loop.", Name, Capacity));
              break;
            case EType.Bad:
              // Bad: with a comparer the elements are ordered by content, otherwise they keep
              // index order. They are then renumbered from 0, and the capacity is raised to the
              // count if needed, so the queue behaves as a Simple run from here on.
              int i = 0;
              _ExtractIndex = i;
              if (_CustomComparer != null)
                {
                lBackup.Sort(FifoElem<T>.ByContent(_CustomComparer));
                }
              foreach (FifoElem<T> elem in lBackup)
                {
                elem.Index = i++;
                try
                  {
                  elem.SaveImage(Folder);
                  }
                catch (Exception e)
                  {
                  Trace.WriteLineIf(_Traqueur.TraceError, new Stamp("<FifoPersist/>: FIFO {0}: Cannot save fifo element: {1} - {2}", Name, e.GetType(), e.Message));
                  throw;
                  }
                }
              _InsertIndex = i;
              lType = EType.Simple;
              if (Capacity < lBackup.Count)
                {
                Capacity = lBackup.Count;
                Trace.WriteLineIf(_Traqueur.TraceWarning, new Stamp("<FifoPersist/>: FIFO {0}: Depth has been reconstructed and adjusted to {1} due to context restoration. Type=Simple.", Name, Capacity));
                }
              else
                {
                Trace.WriteLineIf(_Traqueur.TraceError, new Stamp("<FifoPersist/>: FIFO {0} has been reconstructed. Space for {1} elements, containing {2}. Type=Simple.", Name, Capacity, lBackup.Count));
                }
              break;
            }
          }
        Table = new FifoElem<T>[Capacity + 1]; // +1 parce que la longueur max des fichiers est Capacity, mais que lorsque ce max est atteint, il faut attendre qu'un élément ait été extrait avant de pouvoir en insérer un autre.
        for (int i = 0; i < Table.Length; i++)
          {
          Table[i] = null;
          }
        // Each element goes into the slot of its final index.
        foreach (FifoElem<T> elem in lBackup)
          {
          Table[elem.Index] = elem;
          }
        lBackup = null;
        // The backup is removed only once the table is rebuilt and any renumbered files are
        // written.
        ForgetBackup();
        }
      }

    /// <summary>
    /// Writes all elements into one XML document: a FIFO root with Fifo and Count attributes and
    /// one FIFOELEM child per element carrying its index and payload. A write failure is only
    /// traced, so Load goes on without a backup.
    /// </summary>
    private void _BackupFifo(List<FifoElem<T>> liste)
      {
      XmlDocument backupDoc = new XmlDocument();
      backupDoc.LoadXml(_FifoEmptyDoc);
      backupDoc.DocumentElement.SetAttribute("Fifo", Name);
      backupDoc.DocumentElement.SetAttribute("Count", liste.Count.ToString());

      foreach (FifoElem<T> elem in liste)
        {
        elem.AppendToXml(backupDoc);
        }
      string fileName = Path.Combine(Folder, Name + "_fifo.xml");
      try
        {
        UncachedFile.Write(backupDoc, fileName);
        Trace.WriteLineIf(_Traqueur.TraceError, new Stamp("<FifoPersist/>: FIFO {0} backuped as {1}", Name, fileName));
        }
      catch (Exception e)
        {
        Trace.WriteLineIf(_Traqueur.TraceError, new Stamp("<FifoPersist/>: FIFO {0}: Cannot backup: {1}", Name, e));
        }
      }

    /// <summary>
    /// Returns null when the backup is absent, holds no FIFOELEM, or fails at any point, including
    /// a non-numeric Index; a partly read list is then discarded and the caller falls back to the
    /// element files. Each element's index comes from its Index attribute through the file name
    /// built for it.
    /// </summary>
    private List<FifoElem<T>> _LoadFifoFromBackup()
      {
      List<FifoElem<T>> lResult = null;
      string fileName = Path.Combine(Folder, Name + "_fifo.xml");
      if (File.Exists(fileName))
        {
        try
          {
          XmlDocument backupDoc = new XmlDocument();
          backupDoc.Load(fileName);
          foreach (XmlNode n in backupDoc.DocumentElement.SelectNodes("FIFOELEM"))
            {
            XmlElement elem = n as XmlElement;
            if (elem != null)
              {
              int ind = int.Parse(elem.GetAttribute("Index"));
              string fichier = Path.Combine(Folder, FileName(ind));
              if (lResult == null) lResult = new List<FifoElem<T>>();
              lResult.Add(new FifoElem<T>(_CustomFabric, fichier, elem));
              }
            }
          Trace.WriteLineIf(_Traqueur.TraceWarning, new Stamp("<FifoPersist/>: FIFO {0} restored from backup file {1}", Name, fileName));
          }
        catch (XmlException e)
          {
          lResult = null;
          Trace.WriteLineIf(_Traqueur.TraceError, new Stamp("<FifoPersist/>: FIFO {0}: Cannot restore from backup file {1}: {2}", Name, fileName, e.Message));
          }
        catch (Exception e)
          {
          lResult = null;
          Trace.WriteLineIf(_Traqueur.TraceError, new Stamp("<FifoPersist/>: FIFO {0}: Cannot restore from backup file {1}: {2}", Name, fileName, e));
          }
        }
      else
        {
        Trace.WriteLineIf(_Traqueur.TraceWarning, new Stamp("<FifoPersist/>: FIFO {0}: No backup file", Name));
        }
      return lResult;
      }

    /// <summary>
    /// Builds the element file name from a slot index padded to four digits: index 7 gives
    /// Name_Elem_X0007.xml. The _X before the digits is what the file search pattern and FifoElem's
    /// index parsing look for.
    /// </summary>
    private string FileName(int index)
      {
      return Name + "_Elem_" + "X" + index.ToString("D4") + ".xml";
      }

    private void ForgetBackup()
      {
      string fileName = Path.Combine(Folder, Name + "_fifo.xml");
      if (File.Exists(fileName))
        {
        try
          {
          File.Delete(fileName);
          Trace.WriteLineIf(_Traqueur.TraceInfo, new Stamp("<FifoPersist/>: FIFO {0}: Backup file removed.", Name));
          }
        catch (Exception e)
          {
          Trace.WriteLineIf(_Traqueur.TraceError, new Stamp("<FifoPersist/>: FIFO {0}: Cannot remove backup file {1}: {2} - {3}", Name, fileName, e.GetType(), e.Message));
          }
        }
      }
    /// <summary>
    /// Deletes the files of the listed elements under their current indices; missing files count as
    /// deleted.
    /// </summary>
    private void PurgeFifoFiles(List<FifoElem<T>> liste)
      {
      foreach (FifoElem<T> elem in liste)
        {
        DeleteFile(FileName(elem.Index));
        }
      }
    /// <summary>
    /// Deletes every file in Folder that matches the element pattern; each failure is traced as a
    /// warning, and the loop goes on.
    /// </summary>
    private void ForgetFifoFiles()
      {
      string[] lFileNames = Directory.GetFiles(Folder, Name + "*_X*.xml");
      for (int i = 0; i < lFileNames.Length; i++)
        {
        string fichier = lFileNames[i];
        try
          {
          File.Delete(fichier);
          }
        catch (Exception e)
          {
          Trace.WriteLineIf(_Traqueur.TraceWarning, new Stamp("<FifoPersist/>: FIFO {0}: Cannot remove invalid file {1}: {2} - {3}", Name, fichier, e.GetType(), e.Message));
          }
        }
      }

    /// <summary>
    /// Takes a bare file name and resolves it under Folder. Returns true when the file is gone or
    /// was never there, and false after a traced failure.
    /// </summary>
    private bool DeleteFile(string fileName)
      {
      bool lResult;
      try
        {
        string fichier = Path.Combine(Folder, fileName);
        if (File.Exists(fichier))
          {
          File.Delete(fichier);
          }
        lResult = true;
        }
      catch (Exception e)
        {
        lResult = false;
        Trace.WriteLineIf(_Traqueur.TraceError, new Stamp("<FifoPersist/>: FIFO {0} : Cannot remove file {1}: {2} - {3}", Name, fileName, e.GetType(), e.Message));
        }
      return lResult;
      }


    private static string _FifoEmptyDoc = "<?xml version=\"1.0\" encoding=\"utf-8\"?><FIFO />";
    #endregion

    #region Private classes

    /// <summary>
    /// Wraps one payload with the slot index and queue name parsed from its file name; the index
    /// fixes both the element's slot in Table and the name of its file.
    /// </summary>
    class FifoElem<U>
        where U : IXmlable
      {
      public FifoElem()
        {
        }

      /// <summary>
      /// Reads an element file, and the factory rebuilds the payload from the whole file text. A
      /// non-numeric index after _X or an unreadable payload throws, which Load handles by deleting
      /// the file.
      /// </summary>
      public FifoElem(IFactoryFromXml<U> fabric, string fileName)
        {
        m_FileName = Path.GetFileName(fileName);
        m_Index = _InitIndex(fileName);
        m_FifoName = _InitFifoName(fileName);
        m_FolderName = Path.GetDirectoryName(fileName);
        PayLoad = fabric.CreateFromXml(File.ReadAllText(fileName));
        }

      /// <summary>
      /// Builds an element from a FIFOELEM node of the backup, taking the first child element's XML
      /// as the payload. The file name serves only for the index and queue name; nothing is read
      /// from that file.
      /// </summary>
      public FifoElem(IFactoryFromXml<U> fabric, string fileName, XmlElement elem)
        {
        m_FileName = Path.GetFileName(fileName);
        m_Index = _InitIndex(fileName);
        m_FifoName = _InitFifoName(fileName);
        m_FolderName = Path.GetDirectoryName(fileName);
        String s = null;
        foreach (XmlNode n in elem.ChildNodes)
          {
          if (n is XmlElement)
            {
            s = n.OuterXml;
            break;
            }
          }
        PayLoad = fabric.CreateFromXml(s);
        }

      /// <summary>
      /// Wraps a payload that is not yet on disk; nothing is written until SaveImage.
      /// </summary>
      public FifoElem(string fileName, U payLoad)
        {
        m_FileName = Path.GetFileName(fileName);
        m_Index = _InitIndex(fileName);
        m_FifoName = _InitFifoName(fileName);
        m_FolderName = Path.GetDirectoryName(fileName);
        PayLoad = payLoad;
        }

      /// <summary>
      /// Parses the digits after the first _X of the base name: Q_Elem_X0012.xml gives 12. Returns
      /// -1 for an empty name or one without _X; non-numeric digits throw.
      /// </summary>
      private int _InitIndex(string fileName)
        {
        int lResult = -1;
        if (!string.IsNullOrEmpty(fileName))
          {
          string lBaseName = Path.GetFileNameWithoutExtension(fileName);
          int p = lBaseName.IndexOf("_X");
          if (p >= 0)
            {
            p += 2;
            lResult = int.Parse(lBaseName.Substring(p));
            }
          }
        return lResult;
        }

      /// <summary>
      /// Returns the text before _Elem in the base name, or empty when _Elem is missing or at the
      /// start; it is the prefix reused when Index renames the file.
      /// </summary>
      private string _InitFifoName(string fileName)
        {
        string lResult = string.Empty;
        if (!string.IsNullOrEmpty(fileName))
          {
          string lBaseName = Path.GetFileNameWithoutExtension(fileName);
          int p = lBaseName.IndexOf("_Elem");
          if (p > 0)
            {
            lResult = lBaseName.Substring(0, p);
            }
          }
        return lResult;
        }

      #region IndexOrderComparer instances et propriétés
      /// <summary>
      /// Orders elements by ascending stored index; a new comparer is made on each call.
      /// </summary>
      public static IComparer<FifoElem<U>> ByIndex
        {
        get
          {
          return new _byIndex();
          }
        }
      private class _byIndex : IComparer<FifoElem<U>>
        {
        public Int32 Compare(FifoElem<U> x, FifoElem<U> y)
          {
          int lResult;
          if (x.m_Index > y.m_Index)
            {
            lResult = 1;
            } 
          else if (x.m_Index < y.m_Index)
            {
            lResult = -1;
            }
          else
            {
            lResult = 0;
            }
          return lResult;
          }
        }

      /// <summary>
      /// Orders elements by their payloads with the given comparer; with a null comparer every pair
      /// compares equal.
      /// </summary>
      public static IComparer<FifoElem<U>> ByContent(IComparer<U> customComparer)
        {
        return new _byContent(customComparer);
        }
      private class _byContent : IComparer<FifoElem<U>>
        {
        private IComparer<U> _CustomComparer;
        public _byContent(IComparer<U> customComparer)
          {
          _CustomComparer = customComparer;
          }

        public Int32 Compare(FifoElem<U> x, FifoElem<U> y)
          {
          int lResult;
          if (_CustomComparer != null)
            {
            lResult = _CustomComparer.Compare(x.PayLoad, y.PayLoad);
            }
          else
            {
            lResult = 0;
            }
          return lResult;
          }
        }
      #endregion IndexOrderComparer instances et propriétés

      #region IXmlable Members
      /// <summary>
      /// Appends to the document root a FIFOELEM element holding the payload's XML and an Index
      /// attribute; the backup loader reads the index back from that attribute.
      /// </summary>
      public void AppendToXml(XmlDocument doc)
        {
        XmlElement lElem = doc.CreateElement("FIFOELEM");
        if (lElem != null)
          {
          PayLoad.ToXml(lElem);
          lElem.SetAttribute("Index", m_Index.ToString());
          doc.DocumentElement.AppendChild(lElem);
          }
        }
      #endregion IXmlable Members

      #region Private fields
      private string m_FileName;
      private string m_FifoName;
      private string m_FolderName;
      private int m_Index;
      #endregion Private fields

      #region Private properties
      public U PayLoad
        { get; private set; }

      /// <summary>
      /// Setting the index also renames the file in memory, keeping the stored queue prefix, so the
      /// next SaveImage writes to the new slot's file; the old file is left on disk.
      /// </summary>
      public int Index
        {
        get
          {
          return m_Index;
          }
        set
          {
          m_FileName = FileName(value);
          m_Index = value;
          }
        }

      /// <summary>
      /// Writes the payload's own XML to m_FileName in the given folder. The text goes through
      /// XmlDocument.LoadXml first, so a payload that does not produce well-formed XML throws here.
      /// </summary>
      public void SaveImage(string folder)
        {
        string fileName = Path.Combine(folder, m_FileName);
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(PayLoad.ToXml());
        UncachedFile.Write(doc, fileName);
        }
      #endregion Private properties


      private string FileName(int index)
        {
        return m_FifoName + "_Elem_" + "X" + index.ToString("D4") + ".xml";
        }

      }
    #endregion Private classes

    /// <summary>
    /// Shape of the stored sequence found by Load: Simple is one contiguous run, Loop is a run
    /// wrapped past the last slot with a single gap, and Bad has extra gaps or missing elements;
    /// Load rebuilds a Bad sequence as a Simple run.
    /// </summary>
    enum EType
      {
      Empty  = 0,
      Simple = 1,
      Loop   = 2,
      Bad    = 3
      }
    }
  #pragma warning restore
  }
