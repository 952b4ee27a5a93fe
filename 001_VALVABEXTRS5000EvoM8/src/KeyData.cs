/*
 * Holds per-key records in an observable list that a bound view can follow. KeyData is a plain
 * property bag, and KeysData adds lookup by uiKeyID, removal of the first match, queue-time
 * recomputation from each key's position, and TryAdd. TryAdd either appends a new key or merges an
 * incoming record into the held one with the same ID. Only Add and RemoveAt raise collection
 * notifications; edits made in place to a held KeyData raise none.
 */
using System;
using System.Collections.ObjectModel;

namespace VALVABEX.TRS5000EvoM8
{
    #region KeyData
    public class KeyData
    {
        public string sUser { get; set; }
        public UInt32 uiKeyID { get; set; }
        public string sTimeIni { get; set; }
        public string sTimeEnd { get; set; }
        public string sStatus { get; set; }
        public string sCommands { get; set; }
        public UInt32 Status { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Paper { get; set; }
        public string PaperNumber { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string CarsMaker { get; set; }
        public string CarModel { get; set; }
        public string PlateNumber { get; set; }
        public string NofChassis { get; set; }
        public string Chip { get; set; }
        public string MechanicalCode { get; set; }
        public string ElectronicCode { get; set; }
        public bool NotifyViaSMS { get; set; }
        public bool NotifyViaEmail { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public UInt16 KeyType { get; set; }
        /// <summary>
        /// TryAdd copies Data element by element into the held record's own array, so that array
        /// must be at least as long as the incoming one.
        /// </summary>
        public byte[] Data { get; set; }
        public string sColor { get; set; }
        public string sData { get; set; }
        public int KeyPos { get; set; }
        public string sQueueTime { get; set; }
        public string sSearchTime { get; set; }
        public int QueueTime { get; set; }
        public int SearchTime { get; set; }
        public int NumSniffPrep { get; set; }
        public int NumSniffRead { get; set; }
        public bool TimingOriginalWrite { get; set; }
    }
    #endregion KeyData

    #region KeysData
    public class KeysData : ObservableCollection<KeyData>
    {
        /// <summary>
        /// Only the queue fields change. Each key's QueueTime becomes the given seconds times its
        /// KeyPos, and sQueueTime becomes its hours:minutes:seconds text. For example, 30 with
        /// KeyPos 3 gives 90 and 00:01:30, and KeyPos 0 gives 0 and 00:00:00.
        /// </summary>
        public void UpdateKeyType(int QueueTime)
        {
            foreach (KeyData k in this)
            {
                k.QueueTime = QueueTime * k.KeyPos;
                TimeSpan queue = TimeSpan.FromSeconds(k.QueueTime);
                k.sQueueTime = String.Format("{0:00}:{1:00}:{2:00}", queue.Hours, queue.Minutes, queue.Seconds);
            }
        }
        /// <summary>
        /// Linear scan by uiKeyID; an empty list returns false.
        /// </summary>
        public bool KeyExists(UInt32 kID)
        {
            foreach (KeyData k in this)
            {
                if (k.uiKeyID == kID)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Removes only the first key with a matching uiKeyID. The break stops the loop right after
        /// RemoveAt, before indexes shift, and no match leaves the list unchanged.
        /// </summary>
        public void DeleteKey(UInt32 ChipIDtoDelete)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                if (this.Items[i].uiKeyID == ChipIDtoDelete)
                {
                    RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Adds k unless a key with the same uiKeyID is already held; in that case the held object
        /// is updated in place and k itself is not stored.
        /// </summary>
        public void TryAdd(KeyData k, bool ForceUpdate)
        {
            // With no keys the loop below would not run, so an empty list needs its own Add.
            if (Items.Count == 0)
            {
                Add(k);
                return;
            }
            foreach (KeyData OldKey in this)
            {
                if (OldKey.uiKeyID == k.uiKeyID)
                {
                    // Status 6 or higher replaces the held record's fields with k's. sQueueTime,
                    // sSearchTime, SearchTime, NumSniffPrep, NumSniffRead and TimingOriginalWrite
                    // are not copied and keep their old values.
                    if (k.Status >= 6)
                    {
                        OldKey.sUser = k.sUser;
                        OldKey.uiKeyID = k.uiKeyID;
                        OldKey.sTimeIni = k.sTimeIni;
                        OldKey.sTimeEnd = k.sTimeEnd;
                        OldKey.sStatus = k.sStatus;
                        OldKey.sCommands = k.sCommands;
                        OldKey.Status = k.Status;
                        OldKey.FirstName = k.FirstName;
                        OldKey.LastName = k.LastName;
                        OldKey.Paper = k.Paper;
                        OldKey.PaperNumber = k.PaperNumber;
                        OldKey.Address = k.Address;
                        OldKey.City = k.City;
                        OldKey.CarsMaker = k.CarsMaker;
                        OldKey.CarModel = k.CarModel;
                        OldKey.PlateNumber = k.PlateNumber;
                        OldKey.NofChassis = k.NofChassis;
                        OldKey.Chip = k.Chip;
                        OldKey.MechanicalCode = k.MechanicalCode;
                        OldKey.ElectronicCode = k.ElectronicCode;
                        OldKey.NotifyViaSMS = k.NotifyViaSMS;
                        OldKey.NotifyViaEmail = k.NotifyViaEmail;
                        OldKey.Email = k.Email;
                        OldKey.PhoneNumber = k.PhoneNumber;
                        OldKey.KeyType = k.KeyType;
                        Array.Copy(k.Data, OldKey.Data, k.Data.Length);
                        OldKey.sColor = k.sColor;
                        OldKey.sData = k.sData;
                        OldKey.KeyPos = k.KeyPos;
                        OldKey.QueueTime = k.QueueTime;
                        return;
                    }
                    else
                    {
                        // Below status 6 only the position and queue seconds follow k.
                        OldKey.KeyPos = k.KeyPos;
                        OldKey.QueueTime = k.QueueTime;
                        return;
                    }
                }
                // Reached when this entry's ID differs. If the ID is held further on, the loop
                // moves on to that entry; otherwise k is appended. Returning straight after Add
                // keeps the foreach from resuming over a changed collection.
                if (KeyExists(k.uiKeyID))
                {
                    continue;
                }
                Add(k);
                return;
            }
        }
    }
    #endregion KeysData
}
