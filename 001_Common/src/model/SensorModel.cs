/*
 * Buffers the data of one sensor and hands it to readers either as copies or as increments. Raw
 * samples (three channels plus an alarm word) and calculated values (one alarm value plus five
 * three-channel types) are appended under lock(this) into rolling lists. These lists are capped at
 * bufferSize unless recording, and each sample is mirrored into per-id side lists that readers
 * drain by swapping in fresh lists. Modbus registers, analog readings averaged over five samples,
 * and per-address oven values are held in hashtables. Log headers, contents and calculated log
 * arrays are stored by log entry number, the last in static dictionaries shared by all instances.
 * Changed, Written and EdiEye notify subscribers when registers arrive, are to be written, or an
 * eye value is set.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Diagnostics;
using System.Collections.Generic;
using System.Net;
using Common.com.logger;
using Common.com485;
using Common.controller;

namespace Common.model
{
    public class SensorModel
    {
        /// <summary>
        /// Keys of analogParameterMap, filled by enqueArduinoValues.
        /// </summary>
        public enum AnalogParameterNames { TOTAL_CURRENT, FOUR_TWENTY_CURRENT, ALARM_RELAY, FAULT_RELAY};
        /// <summary>
        /// Suffixes of the ediOvenHashData keys; columns 0, 1 and 2 of each row given to
        /// setEdiOvenValues map to these in this order.
        /// </summary>
        public enum EdiOvenDataTypes { FOURTWENTY, FAULTRELAY, ALARMRELAY };
        /// <summary>
        /// The numeric values index m_calculatedArrOfArr and m_calculatedMap; ALARM (0) holds one
        /// list and the other five hold three each, so a calculated sample carries 15 floats
        /// besides the alarm.
        /// </summary>
        public enum CalculatedType {ALARM, AVERAGE_SAMPLE, FILTERED_SAMPLE, INTENSITY, RATIOS, CORRELATIONS};
        /// <summary>
        /// Of these, only DIAGNOSTICS_MODE is used here, as the key written by parseMBMapArray.
        /// </summary>
        public enum ModbusTypesEnum { DIAGNOSTICS_MODE = 1, R1=2, R2=3, R3=4 };


        /// <summary>
        /// Static, so shared by every SensorModel instance and keyed by log entry number; each
        /// value is indexed [CalculatedType, channel], and clearRegisters on any instance empties
        /// it for all of them.
        /// </summary>
        public static Dictionary<uint, ArrayList[,]> m_logCalculatedEntries = new Dictionary<uint, ArrayList[,]>();
        /// <summary>
        /// Shared in the same way; holds the time stamps that go with each log entry's calculated
        /// arrays.
        /// </summary>
        public static Dictionary<uint, ArrayList> m_logTimeEntries = new Dictionary<uint, ArrayList>();

        /// <summary>
        /// Each SensorModel owns its raw buffers, so two connected sensors never share them.
        /// </summary>
        public ArrayList m_listSens1;
        public ArrayList m_listSens2;
        public ArrayList m_listSens3;
        /// <summary>
        /// Alarm word per raw sample, kept in step with the three channel lists.
        /// </summary>
        public ArrayList m_alarmSens;

        /// <summary>
        /// Capture time of each raw sample; index k here matches index k of the four raw lists.
        /// </summary>
        public ArrayList m_SenseTime;

        /// <summary>
        /// Number of CalculatedType members, six, computed in the constructor.
        /// </summary>
        public int m_numOfCalcultedValue;
        /// <summary>
        /// Outer index is the CalculatedType value, inner index the channel; these are the rolling
        /// lists behind getCalculatedArray.
        /// </summary>
        public ArrayList[][] m_calculatedArrOfArr;
        /// <summary>
        /// Time of each calculated sample, in step with the lists in m_calculatedArrOfArr.
        /// </summary>
        public ArrayList m_calculatedTime;
        /// <summary>
        /// One table per CalculatedType, mapping a reader id to its own pending lists;
        /// getCalculatedIncrArray creates three lists per id, but for ALARM only the first is
        /// filled.
        /// </summary>
        private Hashtable[] m_calculatedMap;
        /// <summary>
        /// Maps a reader id to pending time stamps; both EnqeueRawSensors and EnqeueCalcuatedValues
        /// append to every list in it.
        /// </summary>
        private Hashtable m_calculatedTimeMap;
        /// <summary>
        /// Keys are strings such as "100_FOURTWENTY" built from address and type; values are boxed
        /// ints.
        /// </summary>
        public Hashtable ediOvenHashData;

        // Eventos para nuevos eventos y cambios en algun valor
        public event ChangedEventHandler Changed;
        public event WriteEventHandler Written;

        public event EdiEyeEventHandler EdiEye;

        public IPAddress ip { get; set; }

        public Hashtable modelMetadata { get; set; }

        /// <summary>
        /// Decided entirely by UserFields.isUV from modelMetadata.
        /// </summary>
        public bool isUV()
        {
            return UserFields.isUV(modelMetadata);
        }

        /// <summary>
        /// Invokes with this as sender, and only when at least one handler is attached.
        /// </summary>
        protected virtual void OnChanged(EventArgs<Hashtable> e)
        {
            if (Changed != null) Changed(this, e);
        }

        protected virtual void OnWriten(EventArgs<Hashtable> e)
        {
            if (Written != null) Written(this, e);
        }

        protected virtual void OnEdiEye(EventArgs<int> e)
        {
            if (EdiEye != null) EdiEye(this, e);
        }

        /// <summary>
        /// Maps a reader id to four pending lists, channel 1, 2, 3 and alarm, filled by
        /// EnqeueRawSensors and drained by the Incr getters.
        /// </summary>
        private Hashtable m_sensorMap = new Hashtable();

        public bool tcpIpOn { get; set; } = false;

        // sorted, keyed by log entry
        private SortedDictionary<uint, Hashtable> m_logEntries = new SortedDictionary<uint, Hashtable>();
        // entries grouped by log type, sorted
        private Dictionary<string, HashSet<uint>> m_logEntriesByType = new Dictionary<string, HashSet<uint>>();
        // sorted, then mapped using LogKey
        private Hashtable m_logContents = new Hashtable();

        /// <summary>
        /// m_currSize counts raw samples and m_calculatedSize calculated ones; the trimming loops
        /// test these counters rather than the lists, so each must equal the length of its lists.
        /// </summary>
        public int m_currSize = 0, m_calculatedSize = 0;

        // Modbus parameters
        public Hashtable modbusParameterMap = new Hashtable();
        /// <summary>
        /// Holds the latest analog values as boxed floats; getAnalogValue unboxes them.
        /// </summary>
        public Hashtable analogParameterMap = new Hashtable();

        /// <summary>
        /// Chooses where isAlarm reads from; set by parseMBMapArray and setModbusRegisters, cleared
        /// by setNotModBus.
        /// </summary>
        private bool m_isModbus = false;
        /// <summary>
        /// Set by setNotModBus, read by isTrySerialStreaming and cleared by tryingSerialConnection.
        /// </summary>
        private bool trySerialStreaming = false;

        /// <summary>
        /// Per analog parameter, the last five raw readings used by getBufferedAverage.
        /// </summary>
        private Hashtable movingAverageArduino = new Hashtable();
        private Hashtable totalArduino = new Hashtable();

        /// <summary>
        /// Returned by getLogArray and getLogTimeArray when nothing is stored; every caller gets
        /// this same instance.
        /// </summary>
        public ArrayList emptyList = new ArrayList();

        /// <summary>
        /// Sizes the calculated arrays from the enum, so a new CalculatedType member gets its lists
        /// here without further changes; bufferSize starts at 500.
        /// </summary>
        public SensorModel()
        {
            m_listSens1 = new ArrayList();
            m_listSens2 = new ArrayList();
            m_listSens3 = new ArrayList();
            m_SenseTime = new ArrayList();
            m_alarmSens = new ArrayList();

            m_numOfCalcultedValue = Enum.GetValues(typeof(CalculatedType)).Length;
            m_calculatedArrOfArr = new ArrayList[m_numOfCalcultedValue][];

            m_calculatedMap = new Hashtable[m_numOfCalcultedValue];
            m_calculatedTimeMap = new Hashtable();

            m_calculatedTime = new ArrayList();


            foreach (int i in Enum.GetValues(typeof(CalculatedType)))
            {
                // Value 0 is ALARM, which has a single list; every other type gets one list per
                // channel.
                if (i == 0)
                {
                    m_calculatedArrOfArr[i] = new ArrayList[1];
                    m_calculatedArrOfArr[i][0] = new ArrayList();
                }
                else
                {
                    m_calculatedArrOfArr[i] = new ArrayList[3];
                    m_calculatedArrOfArr[i][0] = new ArrayList();
                    m_calculatedArrOfArr[i][1] = new ArrayList();
                    m_calculatedArrOfArr[i][2] = new ArrayList();
                }

                m_calculatedMap[i] = new Hashtable();
            }

            setDefaultBufferSize();

            ediOvenHashData = new Hashtable();
        }

        /// <summary>
        /// Appends one raw sample to the rolling lists and to each reader's pending lists under
        /// lock(this), so readers never see the five lists out of step. With bufferSize 500 and
        /// isRecording false, the 501st call removes index 0 from each list and keeps 500; while
        /// recording nothing is removed.
        /// </summary>
        public void EnqeueRawSensors(int s1, int s2, int s3, int alarm)
        {
            lock (this)
            {
                DateTime time = DateTime.Now;

                m_listSens1.Add(s1);
                m_listSens2.Add(s2);
                m_listSens3.Add(s3);
                m_alarmSens.Add(alarm);
                m_SenseTime.Add(time);
                m_currSize++;

                if (!isRecording)
                {
                    while (m_currSize > bufferSize)
                    {

                        m_listSens1.RemoveAt(0);
                        m_listSens2.RemoveAt(0);
                        m_listSens3.RemoveAt(0);
                        m_SenseTime.RemoveAt(0);
                        m_alarmSens.RemoveAt(0);
                        m_currSize--;
                    }
                }
                // Every registered reader id gets the sample; ids are registered by
                // getSensorIncrArray or getAllSensorIncrArray.
                if (m_sensorMap.Count > 0)
                {
                    foreach (ArrayList[] t in m_sensorMap.Values)
                    {
                        t[0].Add(s1); t[1].Add(s2); t[2].Add(s3); t[3].Add(alarm);
                        if (!isRecording)
                        {
                            // A reader that does not drain its lists keeps only the newest
                            // bufferSize samples when not recording.
                            while (t[0].Count > bufferSize)
                            {
                                t[0].RemoveAt(0); t[1].RemoveAt(0); t[2].RemoveAt(0); t[3].RemoveAt(0);
                            }
                        }
                    }
                }
                // Raw samples also stamp every id in the calculated time map, so
                // getAllSensorIncrArray can return times beside the raw values.
                if (m_calculatedTimeMap.Count > 0)
                {
                    foreach (ArrayList t in m_calculatedTimeMap.Values)
                    {
                        t.Add(time);
                        if (!isRecording)
                        {
                            while (t.Count > bufferSize) { t.RemoveAt(0); }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unregisters a reader id from every calculated table and from the time map; the id's
        /// entry in m_sensorMap stays.
        /// </summary>
        public void clearCalculatedIncrMaps(int id)
        {
            lock (this)
            {
                foreach (int t in Enum.GetValues(typeof(CalculatedType)))
                {
                    m_calculatedMap[t].Remove(id);
                    m_calculatedTimeMap.Remove(id);
                }
            }
        }

        /// <summary>
        /// Stores into the static dictionaries, replacing any arrays already held for that entry.
        /// </summary>
        public void EnqueCalculatedLogArrays(uint logEntry, ArrayList timeArray, ArrayList[,] calculatedArrays)
        {
            m_logCalculatedEntries[logEntry] = calculatedArrays;
            m_logTimeEntries[logEntry] = timeArray;
        }

        /// <summary>
        /// calculated must hold three floats per non-ALARM type in enum order, 15 in all: 0-2
        /// AVERAGE_SAMPLE, 3-5 FILTERED_SAMPLE, 6-8 INTENSITY, 9-11 RATIOS, 12-14 CORRELATIONS. A
        /// shorter array throws IndexOutOfRangeException after some lists have already been
        /// appended to.
        /// </summary>
        public void EnqeueCalcuatedValues(DateTime time, float isAlarm, float[] calculated)
        {
            lock (this)
            {

                // ALARM has one list, so isAlarm is stored on its own before the three-channel
                // types.
                m_calculatedArrOfArr[(int)CalculatedType.ALARM][0].Add(isAlarm);
                if (m_calculatedMap[(int)CalculatedType.ALARM].Count > 0)
                {
                    foreach (ArrayList[] t in m_calculatedMap[(int)CalculatedType.ALARM].Values)
                    {
                        t[0].Add(isAlarm);
                    }
                }

                if (m_calculatedTimeMap != null && m_calculatedTimeMap.Count > 0)
                {
                    foreach (ArrayList t in m_calculatedTimeMap.Values)
                    {
                        t.Add(time);
                    }
                }

                // calcIndex keeps counting across loop passes, so i=1 reads indices 0 to 2 and i=5
                // reads 12 to 14.
                int calcIndex = 0;
                for (int i = 1; i < m_numOfCalcultedValue; i++)
                {
                    float s1, s2, s3;

                    m_calculatedArrOfArr[i][0].Add(s1 = calculated[calcIndex++]);
                    m_calculatedArrOfArr[i][1].Add(s2 = calculated[calcIndex++]);
                    m_calculatedArrOfArr[i][2].Add(s3 = calculated[calcIndex++]);

                    if (m_calculatedMap[i].Count > 0)
                    {
                        foreach (ArrayList[] t in m_calculatedMap[i].Values)
                        {
                            t[0].Add(s1); t[1].Add(s2); t[2].Add(s3);
                        }
                    }
                }

                m_calculatedTime.Add(time);
                m_calculatedSize++;

                // Each pass removes one calculated sample from the rolling lists; a reader's
                // pending lists lose their oldest item only once they themselves exceed
                // bufferSize.
                while (!isRecording && m_calculatedSize > bufferSize)
                {
                    m_calculatedArrOfArr[(int)CalculatedType.ALARM][0].RemoveAt(0);

                    if (m_calculatedMap[0].Count > 0)
                    {
                        foreach (ArrayList[] t in m_calculatedMap[0].Values)
                        {
                            if (t[0].Count > bufferSize) { t[0].RemoveAt(0); }
                        }
                    }

                    for (int i = 1; i < m_numOfCalcultedValue; i++)
                    {
                        m_calculatedArrOfArr[i][0].RemoveAt(0);
                        m_calculatedArrOfArr[i][1].RemoveAt(0);
                        m_calculatedArrOfArr[i][2].RemoveAt(0);

                        if (m_calculatedTimeMap.Count > 0)
                        {
                            foreach (ArrayList t in m_calculatedTimeMap.Values)
                            {
                                if (t.Count > bufferSize) { t.RemoveAt(0); }
                            }
                        }

                        if (m_calculatedMap[i].Count > 0)
                        {
                            foreach (ArrayList[] t in m_calculatedMap[i].Values)
                            {
                                if (t[0].Count > bufferSize) { t[0].RemoveAt(0); t[1].RemoveAt(0); t[2].RemoveAt(0); }
                            }
                        }

                    }

                    m_calculatedTime.RemoveAt(0);
                    m_calculatedSize--;
                }

            }
        }

        /// <summary>
        /// Stores the four analog readings; the two currents are smoothed by getBufferedAverage,
        /// while the relay values are stored as given.
        /// </summary>
        public void enqueArduinoValues(float totalCurrent, float faultRelay, float alarmRelay, float v420)
        {
            lock (this)
            {
                analogParameterMap[AnalogParameterNames.TOTAL_CURRENT] = getBufferedAverage(totalCurrent, AnalogParameterNames.TOTAL_CURRENT);
                analogParameterMap[AnalogParameterNames.FAULT_RELAY] = faultRelay;
                analogParameterMap[AnalogParameterNames.ALARM_RELAY] = alarmRelay;
                analogParameterMap[AnalogParameterNames.FOUR_TWENTY_CURRENT] = getBufferedAverage(v420, AnalogParameterNames.FOUR_TWENTY_CURRENT);
            }
        }

        /// <summary>
        /// For example, readings 1, 2, 3, 4, 5, 6 for one parameter leave [2, 3, 4, 5, 6] in the
        /// window and return 4. Until five readings exist the average covers what is there, so the
        /// first call returns val itself.
        /// </summary>
        private float getBufferedAverage(float val, AnalogParameterNames param)
        {
            if (movingAverageArduino[param] == null)
            {
                movingAverageArduino[param] = new ArrayList();
                totalArduino[param] = 0f;
            }

            ArrayList currentList = (ArrayList)movingAverageArduino[param];
            currentList.Add(val);
            while (currentList.Count > 5)
            {
                currentList.RemoveAt(0);
            }

            float total = 0f;
            foreach (float f in currentList) { total += f; }
            return total / currentList.Count;
        }

        /// <summary>
        /// The entry must exist: before enqueArduinoValues has run once, the unboxing cast of the
        /// missing value throws.
        /// </summary>
        public float getAnalogValue(AnalogParameterNames name)
        {
            lock (this)
            {
                return (float)analogParameterMap[name];
            }
        }


        /// <summary>
        /// Raises EdiEye only; the value is not stored.
        /// </summary>
        public void setEdiEyeValue(int val)
        {
            OnEdiEye(new EventArgs<int>(val));
        }

        /// <summary>
        /// Writes four consecutive addresses, so data needs at least four rows of three columns.
        /// For example, a start of 100 fills keys from 100_FOURTWENTY to 103_ALARMRELAY.
        /// </summary>
        public void setEdiOvenValues(int startModbusAddress, int[,] data)
        {
            lock (this)
            {
                for (int i = 0; i < 4; i++)
                {
                    int addr = startModbusAddress + i;

                    ediOvenHashData[addr + "_" + EdiOvenDataTypes.FOURTWENTY] = data[i, 0];
                    ediOvenHashData[addr + "_" + EdiOvenDataTypes.FAULTRELAY] = data[i, 1];
                    ediOvenHashData[addr + "_" + EdiOvenDataTypes.ALARMRELAY] = data[i, 2];
                }
            }
        }

        /// <summary>
        /// Returns -1 when no value is stored for that address and type.
        /// </summary>
        public int getEdiOvenValue(int modbusAddr, EdiOvenDataTypes type)
        {
            lock (this)
            {
                if (ediOvenHashData[modbusAddr + "_" + type] != null)
                {
                    return (int)ediOvenHashData[modbusAddr + "_" + type];
                }
                return -1;
            }
        }

        /// <summary>
        /// Presence is judged by the FOURTWENTY key alone; the result is null when it is absent,
        /// otherwise a new table keyed by EdiOvenDataTypes.
        /// </summary>
        public Hashtable getEdiOvenValue(int modbusAddr)
        {
            lock (this)
            {
                if (ediOvenHashData[modbusAddr + "_" + EdiOvenDataTypes.FOURTWENTY] != null)
                {
                    Hashtable retHash = new Hashtable();

                    retHash[EdiOvenDataTypes.FOURTWENTY] = ediOvenHashData[modbusAddr + "_" + EdiOvenDataTypes.FOURTWENTY];
                    retHash[EdiOvenDataTypes.FAULTRELAY] = ediOvenHashData[modbusAddr + "_" + EdiOvenDataTypes.FAULTRELAY];
                    retHash[EdiOvenDataTypes.ALARMRELAY] = ediOvenHashData[modbusAddr + "_" + EdiOvenDataTypes.ALARMRELAY];
                    return retHash;
                }
                return null;
            }
        }

        /// <summary>
        /// Caps the rolling and pending lists whenever isRecording is false; a smaller value takes
        /// effect on the next enqueue.
        /// </summary>
        public int bufferSize
        {
            get;
            set;
        }
        /// <summary>
        /// While true, no list is trimmed, so memory grows with every sample.
        /// </summary>
        public bool isRecording
        {
            get;
            set;
        }
        /// <summary>
        /// Channel numbers run 1 to 3, and any other value returns null. The result is a shallow
        /// copy taken under the lock, so later enqueues do not change it.
        /// </summary>
        public ArrayList getSensorArray(int i)
        {
            ArrayList retArray;
            lock (this)
            {
                switch (i)
                {
                    case 1:
                        retArray = (ArrayList)m_listSens1.Clone();
                        break;
                    case 2:
                        retArray = (ArrayList)m_listSens2.Clone();
                        break;
                    case 3:
                        retArray = (ArrayList)m_listSens3.Clone();
                        break;
                    default:
                        return null;
                }
            }
            return retArray;
        }
        public ArrayList getSensorTimeArray()
        {
            lock (this)
            {
                return (ArrayList)m_SenseTime.Clone();
            }
        }

        /// <summary>
        /// i runs 1 to 3 and picks list i-1; ALARM holds only one list, so for it only i=1 is in
        /// range.
        /// </summary>
        public ArrayList getCalculatedArray(CalculatedType type, int i)
        {
            ArrayList retArray;
            lock (this)
            {
                switch (i)
                {
                    case 1:
                        retArray = (ArrayList)m_calculatedArrOfArr[(int)type][0].Clone();
                        break;
                    case 2:
                        retArray = (ArrayList)m_calculatedArrOfArr[(int)type][1].Clone();
                        break;
                    case 3:
                        retArray = (ArrayList)m_calculatedArrOfArr[(int)type][2].Clone();
                        break;
                    default:
                        return null;
                }
            }
            return retArray;
        }

        public ArrayList getCalculatedTimeArray()
        {
            lock (this)
            {
                return (ArrayList)m_calculatedTime.Clone();
            }
        }

        /// <summary>
        /// Empties the raw and calculated lists and resets their counts; leaves the calculated
        /// consumer maps and time map as they are.
        /// </summary>
        public void clearAllArrays()
        {
            lock (this)
            {
                m_listSens1.Clear();
                m_listSens2.Clear();
                m_listSens3.Clear();
                m_alarmSens.Clear();
                m_currSize = 0;
                m_calculatedTime.Clear();
                m_calculatedSize = 0;
                m_sensorMap.Clear();
                m_SenseTime.Clear();
                foreach (int i in Enum.GetValues(typeof(CalculatedType)))
                {
                    if (i == 0)
                    {
                        m_calculatedArrOfArr[i][0].Clear();
                    }
                    else
                    {
                        m_calculatedArrOfArr[i][0].Clear();
                        m_calculatedArrOfArr[i][1].Clear();
                        m_calculatedArrOfArr[i][2].Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Clears the registers and this instance's log tables, and also the two static log
        /// dictionaries that every instance shares.
        /// </summary>
        public void clearRegisters()
        {
            modbusParameterMap.Clear();
            m_logCalculatedEntries.Clear();
            m_logTimeEntries.Clear();
            m_logEntriesByType.Clear();
            m_logEntries.Clear();
        }


        /// <summary>
        /// Returns and resets one pending list for reader id, using index 0 to 2 for the channels
        /// and 3 for alarm, unlike the 1-based getSensorArray. The first call for an id registers
        /// it and returns an empty list; later calls return what arrived since the previous call
        /// for that index.
        /// </summary>
        public ArrayList getSensorIncrArray(int id, int i)
        {
            ArrayList retVal;
            // The id is registered under the lock, because the enqueue methods enumerate the map.
            lock (this)
            {
                if (m_sensorMap[id] == null){
                    ArrayList[] newArray = new ArrayList[] { new ArrayList(), new ArrayList(), new ArrayList(), new ArrayList() };
                    m_sensorMap[id] = newArray;
                }

                ArrayList[] currentMap = (ArrayList[])m_sensorMap[id];

                switch (i)
                {
                    // The returned list is replaced, not cleared, so the caller keeps it and later
                    // enqueues go to the fresh list.
                    case 0:
                        retVal = currentMap[0];
                        currentMap[0] = new ArrayList();
                        break;
                    case 1:
                        retVal = currentMap[1];
                        currentMap[1] = new ArrayList();
                        break;
                    case 2:
                        retVal = currentMap[2];
                        currentMap[2] = new ArrayList();
                        break;
                    case 3:
                        retVal = currentMap[3];
                        currentMap[3] = new ArrayList();
                        break;
                    default:
                        return null;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Drains all pending lists for reader id at once, returning channel 1, channel 2, channel
        /// 3, time stamps and alarm, with time at index 3 and alarm at 4. It returns null when
        /// channel 1 has nothing pending, which holds on the call that registers the id.
        /// </summary>
        public ArrayList[] getAllSensorIncrArray(int id)
        {
            ArrayList[] retVal = new ArrayList[5];

            // The id is registered under the lock, because the enqueue methods enumerate the maps.
            lock (this)
            {
                if (m_sensorMap[id] == null)
                {
                    ArrayList[] newArray = new ArrayList[] { new ArrayList(), new ArrayList(), new ArrayList(), new ArrayList() };
                    m_sensorMap[id] = newArray;
                }

                if (m_calculatedTimeMap[id] == null)
                {
                    m_calculatedTimeMap[id] = new ArrayList();
                }

                ArrayList[] currentMap = (ArrayList[])m_sensorMap[id];
                // On a null return the time list stays in place, so its stamps come back with the
                // next non-null result.
                if (currentMap != null && currentMap[0].Count == 0 || currentMap == null)
                {
                    return null;
                }
                retVal[0] = currentMap[0];
                currentMap[0] = new ArrayList();
                retVal[1] = currentMap[1];
                currentMap[1] = new ArrayList();
                retVal[2] = currentMap[2];
                currentMap[2] = new ArrayList();
                retVal[3] = (ArrayList)m_calculatedTimeMap[id];
                m_calculatedTimeMap[id] = new ArrayList();
                retVal[4] = currentMap[3];
                currentMap[3] = new ArrayList();

            }
            return retVal;
        }

        /// <summary>
        /// Uses the same swap as the other Incr getters; the first call for an id registers it and
        /// returns an empty list.
        /// </summary>
        public ArrayList getCalculatedIncrTimeArray(int id)
        {
            lock (this)
            {
                if (m_calculatedTimeMap[id] == null)
                {
                    m_calculatedTimeMap[id] = new ArrayList();
                }
                ArrayList timeArray = (ArrayList)m_calculatedTimeMap[id];
                m_calculatedTimeMap[id] = new ArrayList();
                return timeArray;
            }
        }

        /// <summary>
        /// Here i runs 0 to 2 and picks the channel directly; the first call for a type and id
        /// registers three empty lists and returns one of them.
        /// </summary>
        public ArrayList getCalculatedIncrArray(CalculatedType type, int id, int i)
        {
            lock (this)
            {
                if (m_calculatedMap[(int)type][id] == null)
                {
                    m_calculatedMap[(int)type][id] = new ArrayList[] { new ArrayList(), new ArrayList(), new ArrayList() };
                }

                ArrayList retVal;
                ArrayList[] currentMap = (ArrayList[])m_calculatedMap[(int)type][id];
                switch (i)
                {
                    case 0:
                        retVal = currentMap[0];
                        currentMap[0] = new ArrayList();
                        break;
                    case 1:
                        retVal = currentMap[1];
                        currentMap[1] = new ArrayList();
                        break;
                    case 2:
                        retVal = currentMap[2];
                        currentMap[2] = new ArrayList();
                        break;
                    default:
                        return null;
                }

                return retVal;

            }
        }

        /// <summary>
        /// i indexes the stored array directly, starting at 0; a missing entry or null slot yields
        /// the shared emptyList. Otherwise the stored list object itself is returned, not a copy.
        /// </summary>
        public ArrayList getLogArray(uint logEntry, CalculatedType type, int i)
        {
            lock (this)
            {
                if (!m_logCalculatedEntries.ContainsKey(logEntry))
                {
                    return emptyList;
                }
                ArrayList[,] theArrays = m_logCalculatedEntries[logEntry];
                return theArrays[(int)type, i] == null ? emptyList : theArrays[(int)type, i];
            }
        }

        /// <summary>
        /// Like getLogArray, this returns the stored list itself, or the shared emptyList for an
        /// unknown entry.
        /// </summary>
        public ArrayList getLogTimeArray(uint logEntry)
        {
            lock (this)
            {
                if (m_logTimeEntries.ContainsKey(logEntry))
                    return m_logTimeEntries[logEntry];
                return emptyList;
            }

        }

        public void setDefaultBufferSize()
        {
            bufferSize = 500;
        }

        /// <summary>
        /// Serial mode: bit 0x20 of the last ALARM value means an alarm, and at least two samples
        /// are needed. For example, 36 (0x24) is an alarm and 4 is not. Modbus mode: ALARM_STATUS
        /// must hold a boxed short.
        /// </summary>
        public bool isAlarm()
        {
            lock (this)
            {
                if (!m_isModbus)
                {
                    ArrayList alarmArr = getCalculatedArray(CalculatedType.ALARM, 1);
                    if (alarmArr != null && alarmArr.Count > 1)
                    {
                        // EnqeueCalcuatedValues adds float values, so the unboxing cast to float
                        // matches what is stored.
                        float theFloat = (float)alarmArr[alarmArr.Count - 1];
                        // Convert.ToInt16 rounds to the nearest integer, so 36.4 becomes 36 before
                        // the bit test.
                        int alarmByte = Convert.ToInt16(theFloat);
                        return (alarmByte & 32) > 0;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return (short)modbusParameterMap[(int)UserFields.logicalFieldsEnum.ALARM_STATUS] == 1;
                }
            }
        }

        /// <summary>
        /// Returns the stored boxed value, or an empty string when none is stored, so callers never
        /// get null.
        /// </summary>
        public object getModbusParameter(int logicalId)
        {
            lock (this)
            {
                if (modbusParameterMap[logicalId] != null)
                {
                    return modbusParameterMap[logicalId];
                }
                return "";
            }
        }

        public void parseMBMapArray(UInt16[] mapArray)
        {
            for (int i = 0; i < mapArray.Length; i++)
            {
                // Every element is written to the same DIAGNOSTICS_MODE key, so only the last one
                // remains. The debug line prints the address c_mapAddr plus 2 times i.
                modbusParameterMap[ModbusTypesEnum.DIAGNOSTICS_MODE] = mapArray[i];
                Debug.WriteLine((ModbusReader.c_mapAddr + i * 2).ToString("X4") + "=" + mapArray[i]);
            }
            m_isModbus = true;
        }

        /// <summary>
        /// Merges each key of h into the parameter map, overwriting older values, then switches to
        /// Modbus mode and raises Changed with h itself rather than the merged map.
        /// </summary>
        public void setModbusRegisters(Hashtable h)
        {
            foreach (object o in h.Keys)
            {
                modbusParameterMap[o] = h[o];
            }
            m_isModbus = true;
            OnChanged(new EventArgs<Hashtable>(h));
        }

        /// <summary>
        /// Raises Changed with a null argument, so handlers must accept a null event argument.
        /// </summary>
        public void setNotModBus()
        {
            m_isModbus = false;
            trySerialStreaming = true;
            OnChanged(null);
        }

        public bool isModbus()
        {
            return m_isModbus;
        }

        /// <summary>
        /// h must contain a MetaField under METAFIELD whose TYPE is a string, and the entry number
        /// is added to that type's set. Setting an entry again replaces its header while the
        /// HashSet ignores the repeat; an entry set again under a new type stays listed under the
        /// old one too.
        /// </summary>
        public void setLogEntry(uint entry, Hashtable h)
        {
            m_logEntries[entry] = h;
            MetaField m = (MetaField)h[ModbusReader.enumLogHeaderFields.METAFIELD];
            string type = (string)m[MetaField.logFields.TYPE];
            HashSet<uint> typeSet;
            if (!m_logEntriesByType.ContainsKey(type))
            {
                typeSet = new HashSet<uint>();
                m_logEntriesByType[type] = typeSet;
            }
            else
            {
                typeSet = m_logEntriesByType[type];
            }
            typeSet.Add(entry);

        }

        /// <summary>
        /// Throws KeyNotFoundException for an entry never set.
        /// </summary>
        public Hashtable getLogEntry(uint entry)
        {
            return m_logEntries[entry];
        }

        public void setLogContent(uint entry, SortedDictionary<LogKey, ArrayList> contents)
        {
            m_logContents[entry] = contents;
        }

        /// <summary>
        /// Returns null for an entry never set, because a Hashtable miss gives null and the cast
        /// passes null through.
        /// </summary>
        public SortedDictionary<LogKey, ArrayList> getLogContent(uint entry)
        {
            return (SortedDictionary<LogKey, ArrayList>)m_logContents[entry];
        }

        /// <summary>
        /// Copies one type's entries into a new sorted dictionary, so they come out in ascending
        /// entry number even though the HashSet has no order. An unknown type gives an empty
        /// result.
        /// </summary>
        public SortedDictionary<uint, Hashtable> getLogEntriesForType(string type)
        {
            SortedDictionary<uint, Hashtable> retVal = new SortedDictionary<uint, Hashtable>();
            if (m_logEntriesByType != null && m_logEntriesByType.ContainsKey(type))
            {
                foreach (uint entry in m_logEntriesByType[type])
                {
                    retVal[entry] = m_logEntries[entry];
                }
            }

            return retVal;
        }

        public bool isTrySerialStreaming()
        {
            return trySerialStreaming;
        }

        public void tryingSerialConnection()
        {
            trySerialStreaming = false;
        }


        /// <summary>
        /// Returns the live map, not a copy, so changes made by the caller show up here.
        /// </summary>
        public Hashtable getModbusHash()
        {
            return modbusParameterMap;
        }

        /// <summary>
        /// Only raises Written with the given values; the parameter map is not updated here.
        /// </summary>
        public void writeModifiedRegisters(Hashtable modifiedValues)
        {
            OnWriten(new EventArgs<Hashtable>(modifiedValues));
        }
    }
}
