using System;
using System.Windows.Forms;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using Common.com485;
using Common.Properties;
using Common.model;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Net;

namespace Common.view
{
    /// <summary>
    /// Settings tab that lists the detector registers as rows of a label and an input control,
    /// keyed by logical id. It tracks edits in modifiedFields and writes them through the model on
    /// save.
    /// </summary>
    public class FieldsTab : UserControl
    {
        /// <summary>
        /// Tag payload for every editable control. eh is kept so the same delegate can be detached
        /// on rebinding, and value is the snapshot that edits are compared against.
        /// </summary>
        class FieldClass
        {
            public MetaField fields;
            public Object value;
            public EventHandler eh;
            public FieldClass(EventHandler e, MetaField f, Object v)
            {
                fields = f;
                value = v;
                eh = e;
            }
        }

        private Hashtable modbusHashDef;
        private Hashtable modbusLabelMap;
        private Hashtable modbusFieldMap;
        private SensorModel m_model;
        private ToolTip exportTT;
        private ToolTip importTT;
        private ToolTip revertTT;
        private ToolTip saveTT;
        private SplitContainer configureSplitContainer;
        private Panel actionPanel;
        private GroupBox groupBox8;
        private Button exportButton;
        private Button importButton;
        private Button saveButton;
        private Button revertButton;
        private TableLayoutPanel modbusUserFields;
        /// <summary>
        /// Logical id → new value waiting to be written. A key is present only while the shown
        /// value differs from its snapshot.
        /// </summary>
        Hashtable modifiedFields = new Hashtable();
        private IContainer components = null;

        public IPAddress tcpip { get; set; }
        public string tcpipStr { get; set; }

        public FieldsTab(SensorModel model)
        {
            InitializeComponent();
            m_model = model;
            modbusLabelMap = new Hashtable();
            modbusFieldMap = new Hashtable();

            exportTT = new ToolTip();
            importTT = new ToolTip();
            revertTT = new ToolTip();
            saveTT = new ToolTip();

            saveTT.SetToolTip(saveButton, "Save field changes to detector");
            exportTT.SetToolTip(exportButton, "Export fields to external file");
            importTT.SetToolTip(importButton, "Import fields from external file. This action will not save to detector");
            revertTT.SetToolTip(revertButton, "Revert field modifications");
        }

        /// <summary>
        /// Builds one row per definition, sorted by ROW_NUMBER. Every definition must carry an
        /// Int32 ROW_NUMBER and LOGICAL_ID, or the casts throw. The table stays hidden until
        /// populateModbusFields shows it, so partly filled rows are never visible.
        /// </summary>
        public void createModbusFields(Hashtable lModbusHashDef)
        {
            modbusUserFields.Hide();

            modbusHashDef = lModbusHashDef;
            List<MetaField> fieldList = new List<MetaField>();
            foreach (DictionaryEntry entry in modbusHashDef)
            {
                MetaField m = (MetaField)entry.Value;
                fieldList.Add(m);
            }

            fieldList.Sort(delegate (MetaField x, MetaField y)
            {
                return ((Int32)x[MetaField.modbusFields.ROW_NUMBER]).CompareTo((Int32)y[MetaField.modbusFields.ROW_NUMBER]); 
            });

            int i = 0;

            modbusUserFields.Controls.Clear();
            foreach (MetaField m in fieldList)
            {
                int logicalId = (Int32)m[MetaField.modbusFields.LOGICAL_ID];
                Label labelControl = getFieldLabel(m);
                modbusLabelMap[logicalId] = labelControl;
                modbusUserFields.Controls.Add(labelControl, 0, i);
                Control valueControl = getFieldValue(m);
                // Types without a control get no entry in modbusFieldMap, so populateModbusFields
                // never visits them.
                if (valueControl != null)
                {
                    modbusUserFields.Controls.Add(valueControl, 1, i++);
                    modbusFieldMap[logicalId] = valueControl;
                }
            }
            modbusUserFields.Controls.Add(new Panel(), 0, i);
        }

        public static Label getFieldLabel(MetaField m)
        {
            Label labelControl = new Label();
            labelControl.Anchor = AnchorStyles.Left;
            labelControl.TextAlign = ContentAlignment.MiddleLeft;
            labelControl.Width = 400;
            labelControl.Text = (String)m[MetaField.modbusFields.NAME];
            return labelControl;
        }

        /// <summary>
        /// Returns null for any type not listed. Callers must handle null.
        /// </summary>
        public static Control getFieldValue(MetaField m)
        {
            MetaField.fieldType type = (MetaField.fieldType)m[MetaField.modbusFields.TYPE];
            Control returnControl = null;
            switch (type)
            {
                case MetaField.fieldType.OPTION:
                    FlowLayoutPanel optionControl = new FlowLayoutPanel();
                    optionControl.Anchor = AnchorStyles.Left;
                    optionControl.AutoSize = true;
                    String[] options = (String[])m[MetaField.modbusFields.OPTIONS];
                    int[] mappings = (int[])m[MetaField.modbusFields.OPTION_MAPPINGS];
                    // Radios share one FlowLayoutPanel, so Windows Forms keeps at most one of them
                    // checked.
                    for (int i = 0; i < options.Length; i++)
                    {
                        RadioButton b = new RadioButton();
                        b.Text = options[i];
                        optionControl.Controls.Add(b);
                    }
                    returnControl = optionControl;
                    break;

                case MetaField.fieldType.TIME:
                    FlowLayoutPanel timePanel = new FlowLayoutPanel();
                    timePanel.Anchor = AnchorStyles.Left;
                    timePanel.AutoSize = true;

                    TimeSetter timeSetter = new TimeSetter();
                    timeSetter.Anchor = AnchorStyles.Left;
                    timePanel.Controls.Add(timeSetter);
                    returnControl = timePanel;
                    break;

                case MetaField.fieldType.BUTTON:
                    Button buttonControl = new Button();
                    returnControl = buttonControl;
                    buttonControl.Text = "Press for " + (String)m[MetaField.modbusFields.NAME];
                    buttonControl.Width = 250;
                    break;

                case MetaField.fieldType.NUMERIC_INT:
                case MetaField.fieldType.NUMERIC_FLOAT:
                case MetaField.fieldType.STRING:
                case MetaField.fieldType.IPV4_ADDR:
                case MetaField.fieldType.HEX:
                case MetaField.fieldType.NUMERIC_UINT:
                case MetaField.fieldType.NUMERIC_UINT32:
                    returnControl = new TextBox();
                    break;
            }
            return returnControl;
        }

        private void printException(Exception e)
        {
            Console.WriteLine(e.Message);
            Console.WriteLine(e.StackTrace);
        }
        /// <summary>
        /// With isClear true, each editable control gets a new FieldClass whose value is a snapshot
        /// of the incoming value, and the handler from the previous binding is detached first.
        /// Revert uses this with the device values. With isClear false (import), the old snapshots
        /// stay, so imported values are compared against the device values and any difference is
        /// marked as modified for the next save. Keys missing from fields are skipped, so their
        /// controls keep their current contents.
        /// </summary>
        public void populateModbusFields(Hashtable fields, Boolean isClear)
        {
            foreach (DictionaryEntry entry in modbusFieldMap)
            {
                int key = (int)entry.Key;
                if (fields[key] != null)
                {
                    MetaField m = (MetaField)modbusHashDef[key];
                    // Values whose key has no definition are ignored.
                    if (m == null)
                    {
                        continue;
                    }
                    MetaField.fieldType type = (MetaField.fieldType)m[MetaField.modbusFields.TYPE];
                    Label l = (Label)modbusLabelMap[key];
                    // A field still waiting to be saved keeps its bold label when values are
                    // refreshed.
                    if (!modifiedFields.Contains(key))
                    {
                        l.Font = new Font(l.Font, FontStyle.Regular);
                    }
                    switch (type)
                    {
                        case MetaField.fieldType.OPTION:
                            String[] options = (String[])m[MetaField.modbusFields.OPTIONS];
                            int[] mappings = (int[])m[MetaField.modbusFields.OPTION_MAPPINGS];
                            int current;
                            try
                            {
                                // The unboxing cast succeeds only for a boxed Int16; any other
                                // boxed type falls to -1. The same happens for a missing mapping,
                                // and then every radio is cleared.
                                current = (Int16)fields[key];
                            }
                            catch (Exception)
                            {
                                current = -1;
                            }
                            int selectedIndex = -1;
                            Panel radioPanel = (Panel)entry.Value;
                            // Radios are reached by position, so OPTIONS must hold at least as
                            // many entries as OPTION_MAPPINGS. Radio i stands for mappings[i].
                            for (int i = 0; i < mappings.Length; i++)
                            {
                                RadioButton radioButton = (RadioButton)radioPanel.Controls[i];
                                if (isClear)
                                {
                                    EventHandler h = new EventHandler(ModbusOptionChanged);
                                    if(radioButton.Tag != null) {
                                        FieldClass fc = (FieldClass)radioButton.Tag;
                                        radioButton.CheckedChanged -= fc.eh;
                                    }
                                    radioButton.Tag = new FieldClass(h, m, mappings[i]);
                                    radioButton.CheckedChanged += h;
                                }
                                if (mappings[i] == current)
                                {
                                    selectedIndex = i;
                                }
                            }
                            if (selectedIndex > -1)
                            {
                                ((RadioButton)radioPanel.Controls[selectedIndex]).Checked = true;
                            }
                            else
                            {
                                foreach (RadioButton radioButton in radioPanel.Controls)
                                {
                                    radioButton.Checked = false;
                                }
                            }
                            break;
                        case MetaField.fieldType.NUMERIC_INT:
                            int value;
                            String result;
                            try
                            {
                                value = Convert.ToInt32(fields[key]);
                                result = value.ToString();
                            }
                            catch (Exception)
                            {
                                // 0x7fff = 32767 becomes the snapshot for an unreadable value, so
                                // any number typed other than 32767 counts as a change.
                                value = 0x7fff;
                                result = "Invalid";
                            }
                            TextBox intTextBox = (TextBox)entry.Value;
                            // A read-only field is disabled and gets no handler, so it can never
                            // enter modifiedFields. A missing IS_READ_ONLY counts as editable.
                            if (m[MetaField.modbusFields.IS_READ_ONLY] == null || (Int32)m[MetaField.modbusFields.IS_READ_ONLY] == 0)
                            {
                                if (isClear)
                                {
                                    EventHandler h = new EventHandler(ModbusNumericIntChanged);
                                    if (intTextBox.Tag != null) {
                                        FieldClass fc = (FieldClass)intTextBox.Tag;
                                        intTextBox.TextChanged -= fc.eh;
                                    }
                                    intTextBox.Tag = new FieldClass(h, m, value);
                                    intTextBox.TextChanged += h;
                                }
                            }
                            else
                            {
                                intTextBox.Enabled = false;
                            }
                            // The handler is attached before the text is set, so this assignment
                            // raises TextChanged against the fresh snapshot, which matches, and
                            // the label drops back to regular. On import no snapshot is taken, so
                            // a differing value leaves the field marked as modified.
                            intTextBox.Text = result;
                            break;
                        case MetaField.fieldType.NUMERIC_UINT32:
                            UInt32 val;
                            String res;
                            try
                            {
                                val = Convert.ToUInt32(fields[key]);
                                res = val.ToString();
                            }
                            catch (Exception)
                            {
                                val = 0xffffffff;
                                res = "Invalid";
                            }
                            TextBox uInt32TextBox = (TextBox)entry.Value;
                            if (m[MetaField.modbusFields.IS_READ_ONLY] == null || (Int32)m[MetaField.modbusFields.IS_READ_ONLY] == 0)
                            {
                                if (isClear)
                                {
                                    EventHandler h = new EventHandler(ModbusNumericUInt32Changed);
                                    if (uInt32TextBox.Tag != null) {
                                        FieldClass fc = (FieldClass)uInt32TextBox.Tag;
                                        uInt32TextBox.TextChanged -= fc.eh;
                                    }
                                    uInt32TextBox.Tag = new FieldClass(h, m, val);
                                    uInt32TextBox.TextChanged += h;
                                }
                            }
                            else
                            {
                                uInt32TextBox.Enabled = false;
                            }
                            uInt32TextBox.Text = res;
                            break;
                        case MetaField.fieldType.NUMERIC_UINT:
                            UInt16 vUint;
                            String rUint;
                            try
                            {
                                vUint = Convert.ToUInt16(fields[key]);
                                rUint = vUint.ToString();
                            }
                            catch (Exception)
                            {
                                vUint = 0xffff;
                                rUint = "Invalid";
                            }
                            TextBox uIntTextBox = (TextBox)entry.Value;
                            if (m[MetaField.modbusFields.IS_READ_ONLY] == null || (Int32)m[MetaField.modbusFields.IS_READ_ONLY] == 0)
                            {
                                if (isClear)
                                {
                                    EventHandler h = new EventHandler(ModbusNumericUIntChanged);
                                    if (uIntTextBox.Tag != null) {
                                        FieldClass fc = (FieldClass)uIntTextBox.Tag;
                                        uIntTextBox.TextChanged -= fc.eh;
                                    }
                                    uIntTextBox.Tag = new FieldClass(h, m, vUint);
                                    uIntTextBox.TextChanged += h;
                                }
                            }
                            else
                            {
                                uIntTextBox.Enabled = false;
                            }
                            uIntTextBox.Text = rUint;
                            break;
                        case MetaField.fieldType.STRING:
                            String s;
                            try
                            {
                                s = (String)fields[key];
                            }
                            catch (Exception err)
                            {
                                printException(err);
                                s = "Invalid";
                            }
                            TextBox stringTextBox = (TextBox)entry.Value;
                            if (m[MetaField.modbusFields.IS_READ_ONLY] == null || (Int32)m[MetaField.modbusFields.IS_READ_ONLY] == 0)
                            {
                                if (isClear)
                                {
                                    EventHandler h = new EventHandler(ModbusStringChanged);
                                    if (stringTextBox.Tag != null) {
                                        FieldClass fc = (FieldClass)stringTextBox.Tag;
                                        stringTextBox.TextChanged -= fc.eh;
                                    }
                                    stringTextBox.Tag = new FieldClass(h, m, s);
                                    stringTextBox.TextChanged += h;
                                }
                            }
                            else
                            {
                                stringTextBox.Enabled = false;
                            }
                            stringTextBox.Text = s;
                            break;
                        case MetaField.fieldType.NUMERIC_FLOAT:
                            String floatStr;
                            float floatVal = 0.0f;
                            try
                            {
                                // A direct unboxing cast that succeeds only when the stored value
                                // is a boxed float.
                                floatVal = (float)fields[key];
                                floatStr = floatVal.ToString();
                            }
                            catch (Exception err)
                            {
                                Console.WriteLine("Error displaying float value for modbus address " + key + " with value " + floatVal.ToString());
                                printException(err);
                                // NaN never equals itself, so with this snapshot any parsed entry,
                                // including "NaN", is marked as modified.
                                floatVal = float.NaN;
                                floatStr = float.NaN.ToString();
                            }
                            TextBox floatTextBox = (TextBox)entry.Value;
                            if (m[MetaField.modbusFields.IS_READ_ONLY] == null || (Int32)m[MetaField.modbusFields.IS_READ_ONLY] == 0)
                            {
                                if (isClear)
                                {
                                    EventHandler h = new EventHandler(ModbusNumericFloatChanged);
                                    if (floatTextBox.Tag != null) {
                                        FieldClass fc = (FieldClass)floatTextBox.Tag;
                                        floatTextBox.TextChanged -= fc.eh;
                                    }
                                    floatTextBox.Tag = new FieldClass(h, m, floatVal);
                                    floatTextBox.TextChanged += h;
                                }
                            }
                            else
                            {
                                floatTextBox.Enabled = false;
                            }
                            floatTextBox.Text = floatVal.ToString();
                            break;

                        case MetaField.fieldType.IPV4_ADDR:
                            String ipstr;
                            try
                            {
                                byte[] bytes = (byte[])fields[key];
                                ipstr = "";
                                for (int i = 0; i < bytes.Length; i++)
                                {
                                    ipstr += bytes[i] + ".";
                                }
                                ipstr = ipstr.Remove(ipstr.Length - 1);
                                // A side effect: reading the address field also updates the
                                // model's IP.
                                m_model.ip = new IPAddress(bytes);
                            }
                            catch (Exception err)
                            {
                                printException(err);
                                ipstr = float.NaN.ToString();
                            }
                            TextBox ipTextBox = (TextBox)entry.Value;
                            ipTextBox.Text = ipstr;
                            // Addresses are always shown disabled and are never editable here.
                            ipTextBox.Enabled = false;
                            break;

                        case MetaField.fieldType.HEX:
                            String hexStr;
                            try
                            {
                                byte[] data = (byte[])fields[key];
                                hexStr = BitConverter.ToString(data);
                            }
                            catch (Exception err)
                            {
                                printException(err);
                                hexStr = "invalid";
                            }
                            TextBox uuidTextbox = (TextBox)entry.Value;
                            uuidTextbox.Text = hexStr;
                            // BitConverter writes each byte as two hex digits joined by '-'. For
                            // example, 16 bytes give 47 characters, which makes a width of 282 px.
                            uuidTextbox.Width = uuidTextbox.Text.Length * 6;
                            uuidTextbox.Enabled = false;
                            break;

                        case MetaField.fieldType.TIME:
                            String result2;
                            Panel timePanel = (Panel)entry.Value;
                            TimeSetter timeSetter = (TimeSetter)timePanel.Controls[0];
                            try
                            {
                                byte[] fieldValue = (Byte[])fields[key];
                                result2 = timeSetter.getDisplay(fieldValue);
                                // With time sync on, the setter is made inactive and the clock is
                                // written straight away without going through modifiedFields or
                                // the save button.
                                if (UserSettings.Default.IsSyncTime)
                                {
                                    timeSetter.setActive(false);
                                    TimeSpan span = timeSetter.getLastTime() - DateTime.Now;
                                    // Ticks are 100 ns each, so 20,000,000 ticks is 2 seconds. The
                                    // device clock is rewritten only when it drifts more than 2 s
                                    // from the PC clock, in either direction.
                                    if (Math.Abs(span.Ticks) > 20000000)
                                    {
                                        Hashtable h = new Hashtable();
                                        h[key] = timeSetter;
                                        h[-1] = "norefresh";
                                        // The table carries the setter under its logical id plus
                                        // an extra entry under key -1, passed along as is.
                                        m_model.writeModifiedRegisters(h);
                                    }
                                }
                                else
                                {
                                    timeSetter.setActive(true);
                                }
                            }
                            catch (Exception err)
                            {
                                printException(err);
                                result2 = float.NaN.ToString();
                                timeSetter.setActive(true);
                            }
                            timeSetter.setCurrentTime(result2);
                            if (m[MetaField.modbusFields.IS_READ_ONLY] == null || (Int32)m[MetaField.modbusFields.IS_READ_ONLY] == 0)
                            {
                                // Bound only once, unlike the other types. The FieldClass value is
                                // the TimeSetter itself, so there is no snapshot to refresh on
                                // revert.
                                if(timeSetter.Tag == null) {
                                    EventHandler e = new EventHandler(ModbusTimeChanged);
                                    timeSetter.Tag = new FieldClass(e, m, timeSetter);
                                    timeSetter.CheckedChanged += e;
                                }
                            }
                            else
                            {
                                timePanel.Enabled = false;
                            }
                            break;

                        case MetaField.fieldType.BUTTON:
                            int[] options2 = (int[])m[MetaField.modbusFields.OPTIONS];
                            short[] mappings2 = (short[])m[MetaField.modbusFields.OPTION_MAPPINGS];
                            Button button2 = (Button)entry.Value;
                            if (m[MetaField.modbusFields.IS_READ_ONLY] == null || (Int32)m[MetaField.modbusFields.IS_READ_ONLY] == 0)
                            {
                                // The table written on a press maps each OPTIONS entry to the
                                // OPTION_MAPPINGS entry at the same index. Here OPTIONS is read as
                                // int[] and the mappings as short[], unlike OPTION fields.
                                Hashtable h = new Hashtable();
                                for (int i = 0; i < mappings2.Length; i++)
                                {
                                    h[options2[i]] = mappings2[i];
                                }
                                EventHandler e = new EventHandler(ModbusButtonPressed);
                                if(button2.Tag != null) {
                                    FieldClass fc = (FieldClass)button2.Tag;
                                    button2.Click -= fc.eh;
                                }
                                button2.Tag = new FieldClass(e, m, h);
                                button2.Click += e;
                            }
                            else
                            {
                                button2.Enabled = false;
                            }
                            break;
                    }
                }
            }

            modbusUserFields.Show();
        }

        public void timerEvent() {
        }

        /// <summary>
        /// Ticking the setter queues the TimeSetter itself as the value to write, and unticking
        /// withdrows it.
        /// </summary>
        private void ModbusTimeChanged(Object sender, EventArgs e)
        {
            TimeSetter o = (TimeSetter)sender;
            FieldClass fc = (FieldClass)o.Tag; 
            int key = (int)fc.fields[MetaField.modbusFields.LOGICAL_ID];
            Label l = (Label)modbusLabelMap[key];
            if (o != null)
            {
                if (!o.isChecked())
                {
                    modifiedFields.Remove(key);
                    l.Font = new Font(l.Font, FontStyle.Regular);
                }
                else
                {
                    modifiedFields[key] = o;
                    l.Font = new Font(l.Font, FontStyle.Bold);
                }
            }
        }


        private void ModbusOptionChanged(Object sender, EventArgs e)
        {
            try
            {
                RadioButton radio = (RadioButton)sender;
                FieldClass fc = (FieldClass)radio.Tag;
                int key = (int)fc.fields[MetaField.modbusFields.LOGICAL_ID];
                Label l = (Label)modbusLabelMap[key];
                // Compares against the value held by the model, not fc.value. For an option,
                // fc.value is the mapping of this particular radio button, not the device value.
                short original = (Int16)m_model.getModbusHash()[key];
                int newVal = (int)fc.value;
                // Both the radio being turned off and the one being turned on raise this event.
                // Only a checked button records its mapping.
                if (radio.Checked)
                {
                    if (original == newVal)
                    {
                        modifiedFields.Remove(key);
                        l.Font = new Font(l.Font, FontStyle.Regular);
                    }
                    else
                    {
                        modifiedFields[key] = newVal;
                        l.Font = new Font(l.Font, FontStyle.Bold);
                    }
                }
                else
                {
                    modifiedFields.Remove(key);
                    l.Font = new Font(l.Font, FontStyle.Regular);
                }
            }
            catch (Exception err)
            {
                printException(err);
            }
        }

        private void ModbusNumericIntChanged(object sender, EventArgs e)
        {
            try
            {
                TextBox intTextBox = (TextBox)sender;
                FieldClass fc = (FieldClass)intTextBox.Tag;
                // If the parse fails, for example on empty or partial text, the exception is
                // caught before modifiedFields is touched, so the previous modified state stays.
                // The same holds in the other numeric handlers.
                int newVal = int.Parse(intTextBox.Text);
                int key = (int)fc.fields[MetaField.modbusFields.LOGICAL_ID];
                Label l = (Label)modbusLabelMap[key];
                if ((int)fc.value == newVal)
                {
                    modifiedFields.Remove(key);
                    l.Font = new Font(l.Font, FontStyle.Regular);
                }
                else
                {
                    modifiedFields[key] = newVal;
                    l.Font = new Font(l.Font, FontStyle.Bold);
                }
            }
            catch (Exception err)
            {
                printException(err);
            }
        }

        private void ModbusNumericUIntChanged(object sender, EventArgs e)
        {
            try
            {
                TextBox uIntTextBox = (TextBox)sender;
                FieldClass fc = (FieldClass)uIntTextBox.Tag;
                UInt16 newVal = UInt16.Parse(uIntTextBox.Text);
                int key = (int)fc.fields[MetaField.modbusFields.LOGICAL_ID];
                Label l = (Label)modbusLabelMap[key];
                if ((UInt16)fc.value == newVal)
                {
                    modifiedFields.Remove(key);
                    l.Font = new Font(l.Font, FontStyle.Regular);
                }
                else
                {
                    modifiedFields[key] = newVal;
                    l.Font = new Font(l.Font, FontStyle.Bold);
                }
            }
            catch (Exception err)
            {
                printException(err);
            }
        }

        /// <summary>
        /// Handles press-type fields, optionally asking for confirmation first.
        /// </summary>
        private void ModbusButtonPressed(Object sender, EventArgs e)
        {
            try
            {
                Button b = (Button)sender;
                FieldClass fieldClass = (FieldClass)b.Tag;
                String[] warning = (String[])fieldClass.fields[MetaField.modbusFields.WARNING];
                Object[] dependency = (Object[])fieldClass.fields[MetaField.modbusFields.WARNING_DEPENDENCY];
                Boolean doPress = true;
                // The confirmation is shown only when the dependency parameter reads as non-empty
                // and Equals dependency[1]. Equals on boxed values also needs the same runtime
                // type.
                if (dependency != null)
                {
                    object result = m_model.getModbusParameter((Int32)dependency[0]);
                    if (result.ToString() == "" || !result.Equals(dependency[1]))
                    {
                        doPress = true;
                        warning = null;
                    }
                }
                if (warning != null)
                {
                    DialogResult res = MessageBox.Show(warning[0], warning[1], MessageBoxButtons.YesNo);
                    if (res == DialogResult.No)
                    {
                        doPress = false;
                    }
                }
                // The press writes the prepared table straight away and does not touch
                // modifiedFields.
                if (doPress)
                {
                    Hashtable mval = (Hashtable)fieldClass.value;
                    m_model.writeModifiedRegisters(mval);
                }
            }
            catch (Exception err)
            {
                printException(err);
            }
        }

        private void ModbusNumericUInt32Changed(object sender, EventArgs e)
        {
            try
            {
                TextBox uInt32TextBox = (TextBox)sender;
                FieldClass fc = (FieldClass)uInt32TextBox.Tag;
                UInt32 newVal = UInt32.Parse(uInt32TextBox.Text);
                int key = (int)fc.fields[MetaField.modbusFields.LOGICAL_ID];
                Label l = (Label)modbusLabelMap[key];
                if ((UInt32)fc.value == newVal)
                {
                    modifiedFields.Remove(key);
                    l.Font = new Font(l.Font, FontStyle.Regular);
                }
                else
                {
                    modifiedFields[key] = newVal;
                    l.Font = new Font(l.Font, FontStyle.Bold);
                }
            }
            catch (Exception err)
            {
                printException(err);
            }
        }

        private void ModbusNumericFloatChanged(object sender, EventArgs e)
        {
            try
            {
                TextBox floatTextBox = (TextBox)sender;
                FieldClass fc = (FieldClass)floatTextBox.Tag;
                float newVal = float.Parse(floatTextBox.Text);
                int key = (int)fc.fields[MetaField.modbusFields.LOGICAL_ID];
                Label l = (Label)modbusLabelMap[key];
                if ((float)fc.value == newVal)
                {
                    modifiedFields.Remove(key);
                    l.Font = new Font(l.Font, FontStyle.Regular);
                }
                else
                {
                    modifiedFields[key] = newVal;
                    l.Font = new Font(l.Font, FontStyle.Bold);
                }
            }
            catch (Exception err)
            {
                printException(err);
            }
        }

        private void ModbusStringChanged(object sender, EventArgs e)
        {
            try
            {
                TextBox stringTextBox = (TextBox)sender;
                FieldClass fc = (FieldClass)stringTextBox.Tag;
                String newVal = stringTextBox.Text;
                int key = (int)fc.fields[MetaField.modbusFields.LOGICAL_ID];
                Label l = (Label)modbusLabelMap[key];
                if ((String)fc.value == newVal)
                {
                    modifiedFields.Remove(key);
                    l.Font = new Font(l.Font, FontStyle.Regular);

                }
                else
                {
                    modifiedFields[key] = newVal;
                    l.Font = new Font(l.Font, FontStyle.Bold);
                }
            }
            catch (Exception err)
            {
                printException(err);
            }
        }

        private void exportParameters(Object sender, EventArgs e)
        {
            try
            {
                // Nothing is exported before the model holds values.
                if (m_model.getModbusHash() != null)
                {
                    JObject jsonObject = new JObject();
                    List<MetaField> fieldList = new List<MetaField>();
                    foreach (MetaField m in modbusHashDef.Values)
                    {
                        fieldList.Add(m);
                    }
                    Hashtable modbusHash = m_model.getModbusHash();
                    fieldList.Sort(delegate (MetaField x, MetaField y)
                    {
                        return ((Int32)x[MetaField.modbusFields.ROW_NUMBER]).CompareTo((Int32)y[MetaField.modbusFields.ROW_NUMBER]);
                    });
                    foreach (MetaField m in fieldList)
                    {
                        // Only fields that have a value in the model are written. Each entry is
                        // keyed by the logical id as a string and holds the name, the address and
                        // a string value. Only float, int, option and 16-bit unsigned types get a
                        // "value".
                        Object val = modbusHash[m[MetaField.modbusFields.LOGICAL_ID]];
                        if (val != null)
                        {
                            JObject param = new JObject();
                            jsonObject.Add(((int)m[MetaField.modbusFields.LOGICAL_ID]).ToString(), param);
                            param.Add("name", (String)m[MetaField.modbusFields.NAME]);
                            param.Add("address", (int)m[MetaField.modbusFields.MODBUS_ADDRESS]);
                            MetaField.fieldType type = (MetaField.fieldType)m[MetaField.modbusFields.TYPE];
                            switch (type)
                            {
                                case MetaField.fieldType.NUMERIC_FLOAT:
                                    param.Add("value", Convert.ToSingle(val).ToString());
                                    break;
                                case MetaField.fieldType.NUMERIC_INT:
                                case MetaField.fieldType.OPTION:
                                    try
                                    {
                                        // Signed, as import parses these types with short.Parse.
                                        param.Add("value", Convert.ToInt16(val).ToString());
                                    }
                                    catch (Exception)
                                    {
                                        param.Add("value", "0");
                                    }
                                    break;
                                case MetaField.fieldType.NUMERIC_UINT:
                                    param.Add("value", ((UInt16)val).ToString());
                                    break;

                            }
                        }
                    }
                    String json = jsonObject.ToString();

                    SaveFileDialog s = new SaveFileDialog();
                    s.Filter = "All Files (*.*)|*.*|Json files (*.json)|*.json";
                    s.FilterIndex = 2;
                    s.RestoreDirectory = true;
                    if (s.ShowDialog() == DialogResult.OK)
                    {
                        StreamWriter w;
                        if ((w = new StreamWriter(s.FileName)) != null)
                        {
                            w.WriteLine(json);
                            w.Close();
                        }
                    }
                }
            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message, "Failed to export parameter file", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads a file in the export format into the controls without writing to the device.
        /// Unknown logical ids and types other than float, int, option and 16-bit unsigned are
        /// skipped. A non-numeric key or an unparseable value aborts the whole import with a
        /// message box before any field is changed.
        /// </summary>
        private void importButtonClick(Object sender, EventArgs e)
        {
            try
            {
                OpenFileDialog o = new OpenFileDialog();
                o.Filter = "Json files (*.json)|*.json|All Files (*.*)|*.*";
                if (o.ShowDialog() == DialogResult.OK)
                {
                    StreamReader r;
                    if ((r = new StreamReader(o.FileName)) != null)
                    {
                        String json = r.ReadToEnd();
                        r.Close();
                        JObject obj = JObject.Parse(json);
                        Hashtable importedValues = new Hashtable();
                        foreach (KeyValuePair<String, JToken> entry in obj)
                        {
                            int key = int.Parse(entry.Key);
                            MetaField field = (MetaField)modbusHashDef[key];
                            if (field == null)
                            {
                                continue;
                            }
                            else
                            {
                                JObject prop = (JObject)entry.Value;
                                String value = (String)prop.GetValue("value");
                                MetaField.fieldType type = (MetaField.fieldType)field[MetaField.modbusFields.TYPE];
                                switch (type)
                                {
                                    case MetaField.fieldType.NUMERIC_FLOAT:
                                        importedValues.Add(key, float.Parse(value));
                                        break;
                                    case MetaField.fieldType.NUMERIC_INT:
                                    case MetaField.fieldType.OPTION:
                                        // Stored as short so that the Int16 unboxing in
                                        // populateModbusFields accepts option values.
                                        importedValues.Add(key, short.Parse(value));
                                        break;
                                    case MetaField.fieldType.NUMERIC_UINT:
                                        importedValues.Add(key, UInt16.Parse(value));
                                        break;
                                }
                            }
                        }
                        // isClear false keeps the device snapshots, so the imported differences
                        // show in bold and go out on the next save.
                        populateModbusFields(importedValues, false);
                    }

                }
            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message, "Failed to import parameter file", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        private void revertButtonClick(Object sender, EventArgs e)
        {
            // Rebinding with the model values makes the reset text match the snapshots, which
            // clears the bold state of every field that gets a value.
            populateModbusFields(m_model.getModbusHash(), true);
        }
        private void saveButton_Click(Object sender, EventArgs e)
        {
            // Writes only the modified entries, keyed by logical id, then forgets them. The next
            // edit compares against the same snapshots until a revert rebinds them.
            m_model.writeModifiedRegisters(modifiedFields);
            modifiedFields.Clear();
        }

        private void modbusUserFields_CellPaint(object sender, TableLayoutCellPaintEventArgs e)
        {
            // Even rows are shaded and odd rows plain, which gives alternating bands.
            if(e.Row % 2 == 0) 
            {
                e.Graphics.FillRectangle(Brushes.WhiteSmoke, e.CellBounds);
            } else 
            {
                e.Graphics.FillRectangle(Brushes.White, e.CellBounds);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.configureSplitContainer = new SplitContainer();
            this.actionPanel = new Panel();
            this.groupBox8 = new GroupBox();
            this.exportButton = new Button();
            this.importButton = new Button();
            this.saveButton = new Button();
            this.revertButton = new Button();
            this.modbusUserFields = new DoubleBufferTableLayout();
            ((ISupportInitialize)(this.configureSplitContainer)).BeginInit();
            this.configureSplitContainer.Panel1.SuspendLayout();
            this.configureSplitContainer.Panel2.SuspendLayout();
            this.configureSplitContainer.SuspendLayout();
            this.actionPanel.SuspendLayout();
            this.groupBox8.SuspendLayout();
            this.SuspendLayout();
            // 
            // configureSplitContainer
            // 
            this.configureSplitContainer.Dock = DockStyle.Fill;
            this.configureSplitContainer.FixedPanel = FixedPanel.Panel1;
            this.configureSplitContainer.Location = new Point(0, 0);
            this.configureSplitContainer.Name = "configureSplitContainer";
            this.configureSplitContainer.Orientation = Orientation.Horizontal;
            this.configureSplitContainer.Panel1.Controls.Add(this.actionPanel);
            this.configureSplitContainer.Panel2.Controls.Add(this.modbusUserFields);
            this.configureSplitContainer.Size = new Size(1013, 667);
            this.configureSplitContainer.SplitterDistance = 60;
            this.configureSplitContainer.TabIndex = 17;
            // 
            // actionPanel
            // 
            this.actionPanel.Controls.Add(this.groupBox8);
            this.actionPanel.Controls.Add(this.saveButton);
            this.actionPanel.Controls.Add(this.revertButton);
            this.actionPanel.Dock = DockStyle.Fill;
            this.actionPanel.Location = new Point(0, 0);
            this.actionPanel.Name = "actionPanel";
            this.actionPanel.Size = new Size(1013, 60);
            this.actionPanel.TabIndex = 0;
            // 
            // groupBox8
            // 
            this.groupBox8.Controls.Add(this.exportButton);
            this.groupBox8.Controls.Add(this.importButton);
            this.groupBox8.Location = new Point(3, 3);
            this.groupBox8.Name = "groupBox8";
            this.groupBox8.Size = new Size(95, 56);
            this.groupBox8.TabIndex = 21;
            this.groupBox8.TabStop = false;
            this.groupBox8.Text = "Export / Import";
            // 
            // exportButton
            // 
            this.exportButton.BackgroundImage = Resources.export;
            this.exportButton.BackgroundImageLayout = ImageLayout.None;
            this.exportButton.Location = new Point(5, 13);
            this.exportButton.Name = "exportButton";
            this.exportButton.Size = new Size(40, 40);
            this.exportButton.TabIndex = 19;
            this.exportButton.UseVisualStyleBackColor = true;
            this.exportButton.Click += new EventHandler(this.exportParameters);
            // 
            // importButton
            // 
            this.importButton.BackgroundImage = Resources.import;
            this.importButton.BackgroundImageLayout = ImageLayout.None;
            this.importButton.Location = new Point(50, 13);
            this.importButton.Name = "importButton";
            this.importButton.Size = new Size(40, 40);
            this.importButton.TabIndex = 20;
            this.importButton.UseVisualStyleBackColor = true;
            this.importButton.Click += new EventHandler(this.importButtonClick);
            // 
            // saveButton
            // 
            this.saveButton.BackgroundImage = Resources.save;
            this.saveButton.BackgroundImageLayout = ImageLayout.None;
            this.saveButton.Location = new Point(148, 16);
            this.saveButton.Name = "saveButton";
            this.saveButton.Size = new Size(40, 40);
            this.saveButton.TabIndex = 13;
            this.saveButton.UseVisualStyleBackColor = true;
            this.saveButton.Click += new EventHandler(this.saveButton_Click);
            // 
            // revertButton
            // 
            this.revertButton.BackgroundImage = Resources.reversed_rotating_arrow;
            this.revertButton.BackgroundImageLayout = ImageLayout.None;
            this.revertButton.Location = new Point(104, 16);
            this.revertButton.Name = "revertButton";
            this.revertButton.Size = new Size(40, 40);
            this.revertButton.TabIndex = 14;
            this.revertButton.UseVisualStyleBackColor = true;
            this.revertButton.Click += new EventHandler(this.revertButtonClick);
            // 
            // modbusUserFields
            // 
            this.modbusUserFields.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.modbusUserFields.AutoScroll = true;
            this.modbusUserFields.CellBorderStyle = TableLayoutPanelCellBorderStyle.Single;
            this.modbusUserFields.ColumnCount = 2;
            this.modbusUserFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 29.60725F));
            this.modbusUserFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70.39275F));
            this.modbusUserFields.Location = new Point(0, 0);
            this.modbusUserFields.Name = "modbusUserFields";
            this.modbusUserFields.RowCount = 1;
            this.modbusUserFields.RowStyles.Add(new RowStyle());
            this.modbusUserFields.Size = new Size(1013, 603);
            this.modbusUserFields.TabIndex = 15;
            this.modbusUserFields.CellPaint += new TableLayoutCellPaintEventHandler(this.modbusUserFields_CellPaint);
            // 
            // FieldsTab
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.configureSplitContainer);
            this.Name = "FieldsTab";
            this.Size = new Size(1013, 667);
            this.configureSplitContainer.Panel1.ResumeLayout(false);
            this.configureSplitContainer.Panel2.ResumeLayout(false);
            ((ISupportInitialize)(this.configureSplitContainer)).EndInit();
            this.configureSplitContainer.ResumeLayout(false);
            this.actionPanel.ResumeLayout(false);
            this.groupBox8.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
