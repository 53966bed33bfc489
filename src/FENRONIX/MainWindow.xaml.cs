/*
 * Runs a desktop console for a device that reports optical power in dBm at several wavelengths
 * over a serial port. Commands go out through the portDecode object, and replies come back to the
 * cmd_* handlers registered in the constructor. A 200 ms System.Timers.Timer acts as a small state
 * machine: while a threshold download is active it requests the ten threshold sets one at a time;
 * during a data upload it requests records; otherwise it polls live power readings while linked.
 * Replies fill the dtThre and dtData tables bound to the grids, and most handlers marshal their UI
 * changes through Dispatcher.Invoke. Threshold upload runs on a worker thread that waits on the
 * _setThr flag, which the matching reply clears.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using GALVAVO;
using MessageBox = System.Windows.MessageBox;
using Timer = System.Timers.Timer;

namespace FENRONIX
{
    public partial class MainWindow :Window
    {
        
        public delegate void UpMessageBox();
        private MainWindow.UpMessageBox upMessageBox;
        
        /// <summary>
        /// Title shown on most dialogs raised by this window.
        /// </summary>
        const string Caption = "OPM";
        /// <summary>
        /// Two-byte codes placed at the start of a calibration payload to pick the channel a
        /// calibration value targets. Each is written low byte first, so 0x1310 goes out as 0x10
        /// then 0x13.
        /// </summary>
        static readonly ushort CMD_PUSH_1310 = 0x1310;
        static readonly ushort CMD_PUSH_1490 = 0x1490;
        static readonly ushort CMD_PUSH_1550 = 0x1550;
        /// <summary>
        /// Static reference set in the constructor; the threshold upload worker uses it to reach
        /// the progress bar.
        /// </summary>
        public static MainWindow gmainWindow = null;
        public delegate void UpdateUiDelegate();
         /// <summary>
         /// Set to UpThresholdData in the constructor and invoked on the dispatcher by Timer1Out
         /// once all ten threshold sets have been read.
         /// </summary>
         readonly UpdateUiDelegate _updateUiDelegate;

        /// <summary>
        /// Chooses the CMD_CAL command over CMD_CAL_USR in the three wavelength calibration
        /// handlers. It is readonly, and this constructor does not set it, so it keeps its default
        /// false.
        /// </summary>
        readonly bool bFactoryMode;
        /// <summary>
        /// Holds the serial port (sys_port), the destination address (Dst_addr) and the
        /// reply-command handler table; every command in this window is sent through its send_cmd
        /// with an explicit payload length.
        /// </summary>
        readonly decode portDecode = new decode();
        /// <summary>
        /// Becomes true when a link reply arrives and false on disconnect. It gates most buttons
        /// and the live dBm poll in Timer1Out.
        /// </summary>
        bool _link;
        /// <summary>
        /// Shared resource object "KeyPerson" that receives the company name, the device address
        /// and the progress counters.
        /// </summary>
        Person person;
        /// <summary>
        /// Set by the threshold worker before each row is sent and cleared by cmd_set_thr when the
        /// reply names that row. If it is still true after the wait, the row timed out.
        /// </summary>
        bool _setThr;
        int _setThr_WaitTime;
        DataTable dtThre;
        DataTable dtData;
        Timer _timer1;
        /// <summary>
        /// When set, UpThresholdData also clears dtData and switches the timer into upload mode.
        /// </summary>
        bool _upData;
        /// <summary>
        /// Ten threshold sets, one row each. Columns 0–8 hold the nine limits as invariant-culture
        /// strings, three per wavelength in the order of dtThre's Wave columns. Column 10 holds the
        /// set's id and column 11 its name; column 9 is never written. cmd_readthr fills the rows,
        /// UpThresholdData shows them, and cmd_updata judges records against them.
        /// </summary>
        readonly string[,] _thr = new string[10, 12];
        /// <summary>
        /// Incremented by every upload reply, so it holds the 1-based number of the record just
        /// received. Timer1Out sends its current value as the next request.
        /// </summary>
        ushort _upDataIndex;
        /// <summary>
        /// True while the threshold download runs; Timer1Out gives this mode priority over upload
        /// and polling.
        /// </summary>
        bool _updataLimit;
        /// <summary>
        /// 1-based index of the next threshold set to request. A value of 11 ends the download, and
        /// value minus one is the _thr row that cmd_readthr fills.
        /// </summary>
        byte _updataLimitNumber = 1;
        /// <summary>
        /// True when no threshold request is outstanding. Timer1Out clears it when sending and
        /// cmd_readthr sets it again, so only one request is in flight at a time.
        /// </summary>
        bool _updataLimitState;
        /// <summary>
        /// True while Timer1Out should keep requesting upload records; cmd_updata clears it on the
        /// terminating null reply.
        /// </summary>
        bool _uploadData;

        /// <summary>
        /// Row index shared by three paths. A right-click sets it, the threshold worker sets it to
        /// the row being sent, and cmd_set_thr compares the reply's first byte with it plus one
        /// before resetting it to -1.
        /// </summary>
        private int selectRow = -1;
        /// <summary>
        /// Last record values decoded by cmd_updata, rounded to one decimal and kept between calls.
        /// </summary>
        private double dWave1Value;
        private double _val1490;
        private double _val1550;
        private bool beginEdit;
        private string msgCalComplete;
        private string msgChooseDelete;
        private string msgChooseWave;
        private string msgConfirmCalibration;
        private string msgConfirmClearData;
        private string msgConfirmDelete;
        private string msgConfirmResetFactory;
        private string msgConnectPort;
        private string msgConnectSuccess;
        private string msgCoverThre;
        private string msgDataUploadOver;
        private string msgDestAddr;
        private string msgDisConnectPort;
        private string msgNoTestData;
        private string msgPowerSuccessCal;
        private string msgResetFortory;
        private string msgSetSuccess;
        private string msgUsingThre;
        private string resPass;
        private string resWarn;
        private string resFail;
        /// <summary>
        /// Outgoing threshold frame, rebuilt as a fresh 256-byte array for each row by the
        /// threshold worker.
        /// </summary>
        private byte[] txBuff = new byte[256];
        private ObservableCollection<Person> s;
        private ObservableCollection<string> sTypes = new ObservableCollection<string>();
        private string portName;
        private int progress;
        private const string LogoPath = @".//Logo";
        private const string XmlPath = @".//Config.xml";

        /// <summary>
        /// Relative to the process working directory; the constructor creates it through FindFile.
        /// </summary>
        private const string SavePath = @".//Save";
        private string sSaveSucess;
        private string sSaveFail;
        /// <summary>
        /// Index of the last history record requested. If it is still zero when a null reply
        /// arrives, the device had no records.
        /// </summary>
        private int iReadHistoryIndex;
        private string sSetSucess;
        private string sSwitchWaveSucess;
        /// <summary>
        /// Ticks on the UI thread every 100 ms to refresh the serial port list, so its handler may
        /// touch controls directly.
        /// </summary>
        readonly DispatcherTimer dPort = new DispatcherTimer();

        /// <summary>
        /// InitializeComponent must run before FindResource and the Load* methods, because they use
        /// named controls and resources. The timer starts before the handlers are registered, but
        /// at startup all its branches are idle: _updataLimit, _uploadData and _link are all false.
        /// </summary>
        public MainWindow()
        {
            gmainWindow = this;
            InitializeComponent();
            DataContext = new MainWindow_Model();
            person = (Person) FindResource("KeyPerson");
            FindFile(SavePath);

            LoadXmlDoc();
            LoadLvData();
            LoadDgThreshold();
            TimerInit(200);
            portDecode.star_decode();
            // Maps each reply command to a handler that receives the payload bytes and the
            // sender's address. Several handlers treat a null payload as the end of a sequence or
            // as nothing to do.
            portDecode.add_cmd(CMDS.CMD_LINK, cmd_link);
            portDecode.add_cmd(CMDS.CMD_PUSH_CAL, cmd_cal);
            portDecode.add_cmd(CMDS.CMD_PUSH_OPM, cmd_comcal);
            portDecode.add_cmd(CMDS.CMD_PUSH_DEF_CAL, cmd_def_cal);
            portDecode.add_cmd(CMDS.CMD_PUSH_SET_ADDR, cmd_set_addr);
            portDecode.add_cmd(CMDS.CMD_PUSH_UPDATA, cmd_updata);
            portDecode.add_cmd(CMDS.CMD_PUSH_ZERO, cmd_zero);
            portDecode.add_cmd(CMDS.CMD_PUSH_READTHR, cmd_readthr);
            portDecode.add_cmd(CMDS.CMD_PUSH_READrelatethr, cmd_relatethr);
            portDecode.add_cmd(CMDS.CMD_PUSH_SET_THR, cmd_set_thr);
            portDecode.add_cmd(CMDS.CMD_PUSH_DEL, cmd_del_record);
            portDecode.add_cmd(CMDS.CMD_SET_TIME, cmd_set_time);
            portDecode.add_cmd(CMDS.CMD_SET_OPM_WAVE_NUM,cmd_read_SetWavelenthNumber);
            portDecode.add_cmd(CMDS.CMD_SET_OPM_WAVE, cmd_read_SetWavelenth);
            portDecode.add_cmd(CMDS.CMD_SET_OPM_TYPE, cmd_read_SetDeviceType);
            portDecode.add_cmd(CMDS.CMD_UPDATE_OPM, cmd_read_UpdateHistoryData);
            portDecode.add_cmd(CMDS.CMD_Change_OPM_WAVE,cmd_read_SwitchWave);
            // Adds a second action to the link reply that reports the device address, alongside
            // cmd_link.
            portDecode[CMDS.CMD_LINK] += (arg, addr) =>
                Dispatcher.Invoke(new Action(() =>
                    MessageBox.Show(string.Format("{0}{1}\r\n{2}", msgDestAddr, addr, msgConnectSuccess),
                        Caption)));
            // Plain assignment, so the live-reading reply is handled by cmd_read_dbm alone.
            portDecode[CMDS.CMD_PUSH_dbm] = cmd_read_dbm;

            _updateUiDelegate = UpThresholdData;

            // The selected index is what SetDeviceType_Click sends, so the list order defines the
            // device-type codes: the first entry is 0 and the second is 1.
            sTypes.Add("A型");
            sTypes.Add("C型");
            cboDeviceType.ItemsSource = sTypes;
            cboDeviceType.SelectedIndex = 0;

            // Starts the 100 ms port-list refresh driven by DPort_Tick.
            dPort.IsEnabled = true;
            dPort.Interval= TimeSpan.FromMilliseconds(100);
            dPort.Tick+= DPort_Tick;
            
        }

        private void Loadlogo()
        {
            
        }

        private static void CreateDir()
        {
            // Builds the Save path under the application base directory. File.Exists is false for
            // a directory, so CreateDirectory runs every time, which does nothing when the
            // directory already exists.
            string filepath = AppDomain.CurrentDomain.BaseDirectory + MainWindow.SavePath;
            if (!File.Exists(filepath))
            {
                Directory.CreateDirectory(filepath);
            }
        }
        private static void FindFile(string dir)
        {
            // File.Exists returns false for a directory, so CreateDirectory is always reached; it
            // creates any missing parent folders and leaves an existing directory alone.
            if (!File.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        private static void LoadLangFile(string langfileName)
        {
            // Replaces the first merged dictionary, so the application's resources must already
            // have at least one merged dictionary in slot 0. Otherwise the indexer throws.
            Application.Current.Resources.MergedDictionaries[0] = new ResourceDictionary() { Source = new Uri(langfileName, UriKind.RelativeOrAbsolute) };
        }

        private void Zero_Click(object sender, RoutedEventArgs e)
        {
            // Sends CMD_ZERO with no payload; the reply is shown by cmd_zero.
            portDecode.send_cmd((byte) CMDS.CMD_ZERO, null, 0);
        }

        private void CalibrationWave1_Click(object sender, RoutedEventArgs e)
        {
            // Sends nothing unless linked and the box has text. float.Parse uses the current
            // culture, and a malformed value raises FormatException, which is shown in a dialog.
            // The payload is six bytes: the channel code low byte first in bytes 0–1, then the
            // converted float from byte 2.
            if (!_link)
                return;
            if (TbWaveA.Text == "")
                return;
            try
            {
                var cal = float.Parse(TbWaveA.Text);

                var arr = new byte[100];
                arr[0] = (byte) CMD_PUSH_1310;
                arr[1] = (byte) (CMD_PUSH_1310 >> 8);
                ByteConvertHelper.Object2Bytes(cal).CopyTo(arr, 2);
                if (bFactoryMode)
                    portDecode.send_cmd((byte) CMDS.CMD_CAL, arr, 6);
                else
                    portDecode.send_cmd((byte) CMDS.CMD_CAL_USR, arr, 6);
            }
            catch (FormatException ex)
            {
                System.Windows.MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CalibrationWave2_Click(object sender, RoutedEventArgs e)
        {
            // Same frame as CalibrationWave1_Click, but bytes 0–1 carry 0x1490, sent as 0x90,
            // 0x14.
            if (!_link)
                return;
            if (TbWaveB.Text == "")
                return;
            try
            {
                var cal = float.Parse(TbWaveB.Text);
                var arr = new byte[100];
                arr[0] = (byte) CMD_PUSH_1490;
                arr[1] = (byte) (CMD_PUSH_1490 >> 8);

                ByteConvertHelper.Object2Bytes(cal).CopyTo(arr, 2);
                if (bFactoryMode)
                    portDecode.send_cmd((byte) CMDS.CMD_CAL, arr, 6);
                else
                    portDecode.send_cmd((byte) CMDS.CMD_CAL_USR, arr, 6);
            }
            catch (FormatException ex)
            {
                System.Windows.MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CalibrationWave3_Click(object sender, RoutedEventArgs e)
        {
            // Same frame with code 0x1550. After sending in either mode, this handler also reveals
            // the SetAddr box.
            if (!_link)
                return;
            if (TbWaveC.Text == "")
                return;
            try
            {
                var cal = float.Parse(TbWaveC.Text);
                var arr = new byte[100];
                arr[0] = (byte) CMD_PUSH_1550;
                arr[1] = (byte) (CMD_PUSH_1550 >> 8);

                ByteConvertHelper.Object2Bytes(cal).CopyTo(arr, 2);
                if (bFactoryMode)
                {
                    portDecode.send_cmd((byte) CMDS.CMD_CAL, arr, 6);
                    SetAddr.Visibility = Visibility.Visible;
                }
                else
                {
                    portDecode.send_cmd((byte) CMDS.CMD_CAL_USR, arr, 6);
                    SetAddr.Visibility = Visibility.Visible;
                }
            }
            catch (FormatException ex)
            {
                System.Windows.MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when the table is already empty or the user cancels. The local rows are
            // cleared before the device command is sent, and the two-byte index 0xFF, 0xFF differs
            // from the single-row index Delete_Click sends.
            if (dtData.Rows.Count == 0)
                return;
            if (System.Windows.MessageBox.Show(msgConfirmClearData, Caption, MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning) != MessageBoxResult.OK)
                return;
            dtData.Clear();
            byte[] arr = new byte[100];
            arr[0] = 0xff;
            arr[1] = 0xff;
            portDecode.send_cmd((byte) CMDS.CMD_DEL, arr, 2);
        }

        private void ClearValue(object sender, RoutedEventArgs e)
        {
        }

        private void cmd_cal(byte[] arg, byte addr)
        {
            // Rebuilds the 16-bit channel code from the first two reply bytes, low byte first. For
            // example, bytes 0x10, 0x13 give 0x1310, which formats in hex as "1310" ahead of the
            // completion text.
            int lambda = (arg[0] + arg[1] * 256);
            Dispatcher.Invoke(new Action(() =>
                System.Windows.MessageBox.Show(lambda.ToString("x") + msgCalComplete, Caption)));
        }

        private void cmd_comcal(byte[] arg, byte addr)
        {
            // Completion notice for the common-power calibration sent by CommonPowerCal_Click.
            Dispatcher.Invoke(new Action(() => System.Windows.MessageBox.Show(msgCalComplete, Caption)));
        }

        private void cmd_def_cal(byte[] arg, byte addr)
        {
            // Completion notice for the factory reset sent by FactoryReset_Click.
            Dispatcher.Invoke(new Action(() => System.Windows.MessageBox.Show(msgResetFortory, Caption)));
        }

        private void cmd_del_record(byte[] arg, byte addr)
        {
        }

        private void SendSetTime()
        {
            // Packs the current local time as five bytes: year minus 2000, month, day, hour and
            // minute. The year byte only fits years 2000 to 2255.
            byte[] arr = new byte[256];
            DateTime dt = DateTime.Now;
            byte Year = (byte) (dt.Year - 2000);
            byte Month = (byte) dt.Month;
            byte Day = (byte) dt.Day;
            byte Hour = (byte) dt.Hour;
            byte Minute = (byte) dt.Minute;
            arr[0] = Year;
            arr[1] = Month;
            arr[2] = Day;
            arr[3] = Hour;
            arr[4] = Minute;
            portDecode.send_cmd((byte) CMDS.CMD_SET_TIME, arr, 5);
        }

        private void cmd_link(byte[] arg, byte addr)
        {
            // _link is set before the null check, so even an empty link reply counts as connected.
            _link = true;
            string prodNum = "";
            string ver = "";
            if (arg == null)
                return;
            // Bytes 0–9 hold the product number as single-byte characters. Bytes 10–17 hold four
            // 16-bit fields: year, month, day and the wavelength count. The wavelengths follow
            // from byte 18, two bytes each; with a count of 3 they are read at 18, 20 and 22.
            for (int i = 0; i < 10; i++)
            {
                prodNum += ((char) arg[i]).ToString();
            }
            short year = BitConverter.ToInt16(arg, 0+10);
            short month = BitConverter.ToInt16(arg, 2+10);
            short day = BitConverter.ToInt16(arg, 4+10);
            short num = BitConverter.ToInt16(arg, 6+10);
            ObservableCollection<short> comPowerWaveCol = new ObservableCollection<short>();
            for (int i = 0; i < num; i++)
            {
                comPowerWaveCol.Add(BitConverter.ToInt16(arg, 18+ 2 * i));
            }

            // The three version fields are joined with dots exactly as numbers, with no zero
            // padding.
            ver = string.Format("{0}.{1}.{2}", year, month, day);
            // Removes the NUL padding bytes a short product number leaves at the end of its
            // 10-byte field.
            prodNum =  prodNum.Trim('\0');
            Dispatcher.Invoke(new Action(() =>
            {
                tbVersion.Text = ver;
                tbProductNum.Text = prodNum;
                // These wavelengths become the list that SwitchWave_Click, CommonPowerCal_Click
                // and the history upload index into.
                cboCommonPower.ItemsSource = comPowerWaveCol;
                cboCommonPower.SelectedIndex = 0;
            }));
            person.Com_address = addr;
        }

        private void cmd_read_dbm(byte[] arg, byte addr)
        {
            // Bytes 0–1 are skipped. Four floats follow at offsets 2, 6, 10 and 14: three channel
            // readings and the current reading, each rounded to two decimals. The current
            // wavelength is a 16-bit value at 18, so the payload needs at least 20 bytes.
            double wave1Value = Math.Round(BitConverter.ToSingle(arg, 2), 2);
            double wave2Value = Math.Round(BitConverter.ToSingle(arg, 6), 2);
            double wave3Value = Math.Round(BitConverter.ToSingle(arg, 10), 2);
            double opmValue = Math.Round(BitConverter.ToSingle(arg, 14), 2);
            short curValue = BitConverter.ToInt16(arg, 18);
            Dispatcher.Invoke(new Action(() =>
                {
                    tbWave1Opm.Text = string.Format("{0}dBm", wave1Value);
                    tbWave2Opm.Text = string.Format("{0}dBm", wave2Value);
                    tbWave3Opm.Text = string.Format("{0}dBm", wave3Value);
                    tbOpmWave.Text = curValue.ToString();
                    tbOpmValue.Text = string.Format("{0}dBm", opmValue);
                }));
        }

        private void cmd_readthr(byte[] arg, byte addr)
        {
            // Part of the download loop driven by Timer1Out. It stores one set into _thr row
            // _updataLimitNumber − 1 and then sets _updataLimitState so the next tick requests the
            // next set.
            if (arg == null)
                return;
            // Layout: id as 16 bits at 0, a 10-byte name at 2, and nine floats at 12, 16 … 44.
            // This mirrors the frame that SetThreshold builds.
            var id = BitConverter.ToInt16(arg, 0);
            
            for (int i = 0; i < 9; i++)
            {   
                var val = BitConverter.ToSingle(arg, 12 + i * 4);
                // Written with the invariant culture so cmd_updata reads the numbers back with the
                // same culture whatever the system locale is.
                _thr[_updataLimitNumber - 1, i] = Convert.ToString(val,CultureInfo.InvariantCulture).Trim();
            }
            _thr[_updataLimitNumber - 1, 10] = Convert.ToString(id);
            // Encoding.Default decodes the name with the system code page. Trim strips the
            // trailing spaces that SetThreshold pads names with.
            _thr[_updataLimitNumber - 1, 11] = System.Text.Encoding.Default.GetString(arg, 2, 10).Trim();
            // Progress shows the number of sets received so far, from 1 to 10.
            person.Process = _updataLimitNumber;
            _updataLimitNumber++;
            _updataLimitState = true;
        }

        private void cmd_relatethr(byte[] arg, byte addr)
        {
            // Asks whether the threshold row being edited is in use. A 16-bit count at offset 2
            // that is zero or negative shows nothing; otherwise the count is formatted into
            // msgUsingThre.
            if ((arg == null))
                return;
            var c = BitConverter.ToInt16(arg, 2);
            if (c <= 0)
                return;
            string msg = string.Format(msgUsingThre, c);
            Dispatcher.Invoke(new Action(() => System.Windows.MessageBox.Show(msg, Caption, MessageBoxButton.OKCancel,
                MessageBoxImage.Question)));
        }

        private void cmd_set_addr(byte[] arg, byte addr)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                // Shows the 16-bit value from the first two reply bytes.
                System.Windows.MessageBox.Show(BitConverter.ToInt16(arg, 0).ToString(), Caption, MessageBoxButton.OK);
            }));
        }

        private void cmd_set_thr(byte[] arg, byte addr)
        {
            // Clears _setThr only when the reply's first byte equals selectRow plus one. For
            // example, while the worker sends row 2, only a reply starting with 3 releases its
            // wait; any other reply is ignored.
            if (arg == null)
                return;
            if (arg[0] != (selectRow + 1))
                return;
            selectRow = -1;
            _setThr = false;
        }

        private void cmd_updata(byte[] arg, byte addr)
        {
            // Every reply, including the terminating null one, advances the counter and the
            // progress value. The first record is therefore numbered 1, and a null reply with the
            // counter at 1 means nothing was received.
            _upDataIndex++;
            person.Progress++;
            // A null payload ends the upload. If no record arrived before it, a no-data dialog is
            // shown; otherwise a completion dialog is shown and the progress is reset.
            if (arg == null)
            {
                _uploadData = false;
                if (_upDataIndex <= 1)
                    Dispatcher.Invoke(new Action(() =>
                        System.Windows.MessageBox.Show(msgNoTestData, Caption, MessageBoxButton.OK,
                            MessageBoxImage.Information)));
                else
                {
                        Dispatcher.Invoke(new Action(() =>
                        MessageBox.Show(msgDataUploadOver, Caption, MessageBoxButton.OK,
                            MessageBoxImage.Information)));
                    person.Progress = 0;
                }
            }
            else
            {
                // Record layout: three floats at 0, 4 and 8, rounded to one decimal, and the
                // threshold id in byte 12. Bytes 13–17 give year offset from 2000, month, day,
                // hour and minute, added to the base date. Byte 18 is skipped, and bytes 19–26
                // hold an 8-character ASCII name.
                DateTime st = new DateTime(2000, 1, 1, 0, 0, 0);
                dWave1Value = Math.Round(BitConverter.ToSingle(arg, 0), 1);
                _val1490 = Math.Round(BitConverter.ToSingle(arg, 4), 1);
                _val1550 = Math.Round(BitConverter.ToSingle(arg, 8), 1);
                int threId = arg[12];
                st = st.AddYears(arg[13]).AddMonths(arg[14] - 1).AddDays(arg[15] - 1)
                    .AddHours(arg[16]).AddMinutes(arg[17]);
                string dataName = System.Text.Encoding.ASCII.GetString(arg, 19, 8);
                string threNum = null;
                string sRes = null;
                string threName = null;
                var bPass = new ObservableCollection<string>();

                //评判
                for (int i = 0; i < 10; i++)
                {
                    var sth = _thr[i, 10];
                    var waveP1Min = Convert.ToDouble(_thr[i, 0], CultureInfo.InvariantCulture);
                    var waveP1Max = Convert.ToDouble(_thr[i, 1], CultureInfo.InvariantCulture);
                    var waveU1Min = Convert.ToDouble(_thr[i, 2], CultureInfo.InvariantCulture);
                    var waveP2Min = Convert.ToDouble(_thr[i, 3], CultureInfo.InvariantCulture);
                    var waveP2Max = Convert.ToDouble(_thr[i, 4], CultureInfo.InvariantCulture);
                    var waveU2Min = Convert.ToDouble(_thr[i, 5], CultureInfo.InvariantCulture);
                    var waveP3Min = Convert.ToDouble(_thr[i, 6], CultureInfo.InvariantCulture);
                    var waveP3Max = Convert.ToDouble(_thr[i, 7], CultureInfo.InvariantCulture);
                    var waveU3Min = Convert.ToDouble(_thr[i, 8], CultureInfo.InvariantCulture);
                    // A set is used only if its stored id text equals the record's id byte as
                    // text. If several rows share the id, bPass gains three entries per match and
                    // the name and number come from the last match.
                    if (threId.ToString().Equals(sth))
                    {
                        threNum = threId.ToString(); //记录阈值序号
                        threName = _thr[i, 11];

                        // Per channel: "pass" means at least column 1 and below column 0, "warn"
                        // means at least column 2 and below column 1, and anything else fails. For
                        // example, with column 0 = -8, column 1 = -25 and column 2 = -28, a
                        // reading of -20 passes, -26 warns and -30 fails.
                        if (dWave1Value >= waveP1Max && dWave1Value < waveP1Min)
                        {
                            bPass.Add(resPass);
                        }
                        else if (dWave1Value >= waveU1Min && dWave1Value <waveP1Max)
                        {
                            bPass.Add(resWarn);
                        }
                        else      
                        {
                            bPass.Add(resFail);
                        }


                        if (_val1490 >= waveP2Max && _val1490 < waveP2Min)
                        {
                            bPass.Add(resPass);
                        }
                        else if (_val1490 >= waveU2Min && _val1490 < waveP2Max)
                        {
                            bPass.Add(resWarn);
                        }
                        else
                        {
                            bPass.Add(resFail);
                        }


                        if (_val1550 >= waveP3Max && _val1550 < waveP3Min)
                        {
                            bPass.Add(resPass);
                        }
                        else if (_val1550 >= waveU3Min && _val1550 < waveP3Max)
                        {
                            bPass.Add(resWarn);
                        }
                        else
                        {
                            bPass.Add(resFail);
                        }


                        // The record as a whole passes only if all three channels are in their
                        // pass band and warns only if all three are in their warn band. A mix,
                        // such as one pass and two warns, is judged a fail.
                        if (dWave1Value >= waveP1Max && dWave1Value < waveP1Min &&
                            _val1490 >= waveP2Max && _val1490 < waveP2Min &&
                            _val1550 >= waveP3Max && _val1550 < waveP3Min)
                        {
                            sRes = resPass;
                        }
                        else if (dWave1Value >= waveU1Min &&
                                 dWave1Value < waveP1Max &&
                                 _val1490 >= waveU2Min &&
                                 _val1490 < waveP2Max &&
                                 _val1550 >= waveU3Min &&
                                 _val1550 < waveP3Max)
                        {
                            sRes = resWarn;
                        }
                        else
                        {
                            sRes = resFail;
                        }
                    }
                }

                // With no matching set, bPass is empty, so the values are shown bare and the set
                // number, name and overall result stay null. Otherwise the first three verdicts
                // are appended in brackets.
                var wave1TestRes = bPass.Count == 0 ? dWave1Value.ToString() : string.Format("{0} ({1})", dWave1Value, bPass[0]);
                var wave2TestRes = bPass.Count == 0 ? _val1490.ToString() : string.Format("{0} ({1})", _val1490, bPass[1]);
                var wave3TestRes = bPass.Count == 0 ? _val1550.ToString() : string.Format("{0} ({1})", _val1550, bPass[2]);


                Dispatcher.Invoke(new Action(() =>
                {
                    // DataTable.Rows.Add fills columns by position. These nine values land in the
                    // first nine columns of dtData and the remaining three stay empty.
                    dtData.Rows.Add(_upDataIndex, dataName, wave1TestRes, wave2TestRes, wave3TestRes, threNum,
                        threName, sRes, st);
                    // Scrolls to the row just added; this runs inside the dispatcher call after
                    // the add, so the list already contains it.
                    LvUpLoadData.ScrollIntoView(LvUpLoadData.Items[LvUpLoadData.Items.Count - 1]);
                }));
                


            }
            
        }

        private void cmd_zero(byte[] arg, byte addr)
        {
            // Reads 32 little-endian 32-bit integers from 128 payload bytes. They are shown in
            // four groups of eight: integers 0–7, 8–15, 16–23 and 24–31.
            var arrzero = new int[32];
            String msg = null;
            for (int i = 0; i < 32; i++)
            {
                arrzero[i] = BitConverter.ToInt32(arg, 4 * i);
            }

            msg += "1310 zero ";
            for (int i = 0; i < 8; i++)
            {
                msg = msg + arrzero[i] + "  ";
            }

            msg += "\r\n 1490 zero ";
            for (int i = 0; i < 8; i++)
            {
                msg = msg + arrzero[i + 8] + "  ";
            }

            msg += "\r\n 1550 zero ";
            for (int i = 0; i < 8; i++)
            {
                msg = msg + arrzero[i + 16] + "  ";
            }

            msg += "\r\n OPM zero ";
            for (int i = 0; i < 8; i++)
            {
                msg = msg + arrzero[i + 24] + "  ";
            }

            Dispatcher.Invoke(new Action(() => { System.Windows.MessageBox.Show(msg, Caption, MessageBoxButton.OK); }));
        }

        private void CommonPowerCal_Click(object sender, RoutedEventArgs e)
        {
            // The wavelength must be selected from the list that cmd_link filled, and the user
            // must confirm. The payload carries the list index in byte 0, a zero in byte 1, and
            // the parsed float from byte 2, six bytes in all.
            if (!_link)
                return;
            if (cboCommonPower.SelectedIndex == -1)
            {
                System.Windows.MessageBox.Show(msgChooseWave, Caption, MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            if (cboCommonPower.Text == "")
                return;
            if (tbCommonPower.Text == "")
                return;
            try
            {
                if (System.Windows.MessageBox.Show(msgConfirmCalibration, Caption, MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) == MessageBoxResult.No)
                    return;
                var arr = new byte[100];
                var cal = float.Parse(tbCommonPower.Text);
                var index = cboCommonPower.SelectedIndex;
                arr[0] = (byte) index;
                arr[1] = 0;
                ByteConvertHelper.Object2Bytes(cal).CopyTo(arr, 2);
                portDecode.send_cmd((byte) CMDS.CMD_CAL_OPM, arr, 6);
            }
            catch (FormatException ex)
            {
                System.Windows.MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            // Acts as a toggle: when linked, it closes and disposes the port, clears _link and
            // restores the connect caption.
            if (_link)
            {
                portDecode.sys_port.Close();
                portDecode.sys_port.Dispose();
                _link = false;
                Connect.Content = msgConnectPort;
                return;
            }
            if (MySerialPorts.SelectedValue == null)
                return;
            try
            {
                // The port name comes from the combo text that DPort_Tick fills from the registry.
                // If the port is already open, nothing is sent.
                portDecode.sys_port.PortName = MySerialPorts.Text;
                if (portDecode.sys_port.IsOpen)
                    return;
                portDecode.sys_port.Open();
                portDecode.send_cmd((byte) CMDS.CMD_LINK, null, 0);
                // Blocks the window for 500 ms after the link request. If _link is still false
                // after the pause, the port is closed again and no error is shown. This depends on
                // cmd_link having run by then.
                Thread.Sleep(500);
                if (!_link)
                {
                    portDecode.sys_port.Close();
                    portDecode.sys_port.Dispose();
                }
                else
                {
                    Connect.Content = msgDisConnectPort;
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void datagrid1_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // A right-click selects the row index into selectRow and focuses the row without
            // opening any menu, because the event is marked handled.
            e.Row.MouseRightButtonDown += (objsender, args) =>
            {
                args.Handled = true;
                var dgr = objsender as DataGridRow;
                if (dgr != null)
                {
                    selectRow = dgr.GetIndex();
                    dgr.Focus();
                }
            };
        }

        private void FactoryReset_Click(object sender, RoutedEventArgs e)
        {
            if (!_link)
                return;
            // Sends CMD_DEF_CAL with a length of 0; the one-byte array carries no data. The reply
            // shows msgResetFortory through cmd_def_cal.
            if (System.Windows.MessageBox.Show(msgConfirmResetFactory, Caption, MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning) == MessageBoxResult.Cancel)
                return;
            var arr = new byte[1];
            portDecode.send_cmd((byte) CMDS.CMD_DEF_CAL, arr, 0);
        }

        private void GridBeginEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if (!_link)
                return;
            // Sends the index of the row being edited, cast to a byte, so the device can report
            // through cmd_relatethr how many records use that set. Rows past 255 wrap around.
            var num = (byte) e.Row.GetIndex();
            var arr = new byte[100];
            arr[0] = num;
            arr[1] = 0;
            portDecode.send_cmd((byte) CMDS.CMD_READrelatethr, arr, 2);
        }

        private void RemoveDarkCurrent_Click(object sender, RoutedEventArgs e)
        {
            // Sends the same CMD_ZERO request as Zero_Click.
            portDecode.send_cmd((byte) CMDS.CMD_ZERO, null, 0);
        }

        private void SetAddr_Click(object sender, RoutedEventArgs e)
        {
            if (!_link)
                return;
            try
            {
                // Parses the new address as a 16-bit value and sends it with the destination
                // temporarily set to 255. The previous destination is restored right after, so
                // later commands still go to the chosen device.
                var val = short.Parse(SetAddr.Text);
                byte old = portDecode.Dst_addr;
                portDecode.Dst_addr = 255;
                portDecode.send_cmd((byte) CMDS.CMD_SET_ADDR, BitConverter.GetBytes(val), 2);
                portDecode.Dst_addr = old;
            }
            catch (FormatException ex)
            {
                System.Windows.MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK);
            }
        }
        private void SetThreshold(object sender, RoutedEventArgs e)
        {
            // Runs the upload on a separate thread so the per-row waits of up to five seconds do
            // not freeze the window.
            if (System.Windows.MessageBox.Show(msgCoverThre, Caption, MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning) == MessageBoxResult.Cancel)
                return;
            var thr = new Thread(SetThreshold);
            thr.Start();
        }

        private void SetThreshold()
        {
            // The grid rows are read from this worker thread, while the progress bar and final
            // dialog are updated through Dispatcher.Invoke. The rows are sent strictly one at a
            // time: each one waits for its acknowledgement before the next.
            MainWindow_Model model = null;
            Dispatcher.Invoke(new Action(() =>
            {
                model = DataContext as MainWindow_Model;
                gmainWindow.PrgressDn.Maximum = dtThre.Rows.Count;
                gmainWindow.PrgressDn.Minimum = 0;
                gmainWindow.PrgressDn.Value = 0;
            }));

            for (int i = 0; i < dtThre.Rows.Count; i++)
            {
                try
                {
                    txBuff = new byte[256];
                    // Frame layout: the SN as a 16-bit value at 0, the name at 2–11, and nine
                    // floats at 12–47. This is the same layout that cmd_readthr parses.
                    Array.Copy(BitConverter.GetBytes(Convert.ToInt16(dtThre.Rows[i]["SN"])), 0, txBuff, 0, 2);
                    selectRow = i;
                    string str = dtThre.Rows[i]["Name"].ToString();
                    str = str.Trim();
                    int len = str.Length;
                    // Each name character is cast to one byte, and names shorter than 10 are
                    // padded with spaces. For example, "ABC" fills bytes 2–4, and bytes 5–11 get
                    // 0x20.
                    for (int k = 0; k < len; k++)
                    {
                        txBuff[k + 2] = (byte) str[k];
                    }
                    if (len < 10)
                    {
                        for (int m = 0; m < 10 - len; m++)
                        {
                            txBuff[2 + len + m] = (byte) '\x20';
                        }
                    }

                    var waveDatas = new float[9];
                    for (int j = 0; j < 9; j++)
                    {
                        try
                        {
                            // Columns 2 to 10 are Wave1Pass through Wave3Invalid. A value that
                            // does not parse shows an error and leaves that float as zero in the
                            // frame, but the row is still sent.
                            waveDatas[j] = Convert.ToSingle(dtThre.Rows[i][j + 2], CultureInfo.InvariantCulture);
                            Array.Copy(BitConverter.GetBytes(waveDatas[j]), 0, txBuff, 12 + j * 4, 4);
                        }
                        catch (FormatException ex)
                        {
                            System.Windows.MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK,
                                MessageBoxImage.Error);
                        }
                    }
                    _setThr = true;
                    // The length is 48, which is 2 bytes of SN, 10 of name and 9 floats of 4
                    // bytes.
                    portDecode.send_cmd((byte) CMDS.CMD_SET_THR, txBuff, 48);
                    var time = 5000; //5000ms
                    // Polls every 10 ms for cmd_set_thr to clear _setThr, giving up after 500
                    // polls, which is about five seconds.
                    while (_setThr && time > 0)
                    {
                        time -= 10;
                        Thread.Sleep(10);
                    }
                    // A timeout stops the whole upload, and the rows after it are not sent.
                    // _setThr stays true, which selects the failure text below.
                    if (_setThr)
                        break;

                    Dispatcher.Invoke(new Action(() => { gmainWindow.PrgressDn.Value++; }));
                }
                catch (IndexOutOfRangeException ex)
                {
                    System.Windows.MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            
            Dispatcher.Invoke(new Action(() =>
            {
                // Shows sSaveFail if the last row was not acknowledged, and msgSetSuccess
                // otherwise.
                System.Windows.MessageBox.Show(_setThr ? sSaveFail : msgSetSuccess, Caption);
                model.ProgressScanValue = 0;
                gmainWindow.PrgressDn.Value = 0;
            }));
        }

        private void LoadDgThreshold()
        {
            // UpThresholdData fills the first eleven columns in this order: SN, name, and the nine
            // limits. SetThreshold reads the limits back from positions 2–10.
            dtThre = new DataTable("DataSource");
            dtThre.Columns.Add("SN", typeof(string));
            dtThre.Columns.Add("Name", typeof(string));
            dtThre.Columns.Add("Wave1Pass", typeof(string));
            dtThre.Columns.Add("Wave1Alarm", typeof(string));
            dtThre.Columns.Add("Wave1Invalid", typeof(string));
            dtThre.Columns.Add("Wave2Pass", typeof(string));
            dtThre.Columns.Add("Wave2Alarm", typeof(string));
            dtThre.Columns.Add("Wave2Invalid", typeof(string));
            dtThre.Columns.Add("Wave3Pass", typeof(string));
            dtThre.Columns.Add("Wave3Alarm", typeof(string));
            dtThre.Columns.Add("Wave3Invalid", typeof(string));

            dtThre.Columns.Add("ProgressMaxValue", typeof(string));
            dtThre.Columns.Add("ProgressMinValue", typeof(string));
            dtThre.Columns.Add("ProgressScanValue", typeof(string));

            dataGrid1.ItemsSource = dtThre.DefaultView;
        }

        private void sys_init()
        {
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var tb = sender as TextBox;
            // Each valid edit becomes the destination for later commands. Text outside 0–255 or
            // non-numeric text, such as "300", leaves the previous address unchanged.
            if (tb != null && tb.Text == "")
                return;
            byte dstAddr;
            if (tb != null && byte.TryParse(tb.Text, out dstAddr)) portDecode.Dst_addr = dstAddr;
        }

        private void TimerInit(int timercnt)
        {
            // Elapsed runs on a thread-pool thread every timercnt milliseconds while AutoReset is
            // true, which is why Timer1Out reaches the UI only through the dispatcher.
            _timer1 = new Timer(timercnt);
            _timer1.Elapsed += Timer1Out;
            _timer1.AutoReset = true;
            _timer1.Enabled = true;
        }

        void UpThresholdData()
        {
            // Appends all ten _thr rows to dtThre, which UpThreshold_Click emptied before the
            // download, in the column order set by LoadDgThreshold.
            for (int i = 0; i < 10; i++)
            {
                dtThre.Rows.Add(_thr[i, 10], _thr[i, 11], _thr[i, 0], _thr[i, 1], _thr[i, 2], _thr[i, 3], _thr[i, 4],
                    _thr[i, 5], _thr[i, 6], _thr[i, 7], _thr[i, 8]);
            }
            if (!_upData) return;
            dtData.Clear();
            _uploadData = true;
            _upDataIndex = 0;
            _upData = false;

        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Ends the whole process, which also stops the timers and any threshold worker still
            // running.
            Environment.Exit(0);
        }

        private void LangChange_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Each case loads the matching resource dictionary and sets the dialog texts and
            // verdict labels. The Spanish case does not set msgConfirmCalibration, so it keeps the
            // previous language's text.
            switch (LangChange.SelectedIndex)
            {
                case 0:
                    LoadLangFile(@".\lang\en-us.xaml");
                    msgChooseWave = "Please select the wavelength which need to check!";
                    msgUsingThre = "{0} Data is using the threshold\r\n，Do you need to change the threshold?";
                    msgSetSuccess = "Set successfully!";
                    msgConnectPort = "Connect";
                    msgDisConnectPort = "Disconnect";
                    msgChooseDelete = "Please choose a line to be deleted!";
                    msgConfirmDelete = "Confirm Delete this data?";
                    msgConfirmClearData = "Confirm Clear All Test datas?";
                    msgCoverThre =
                        "The instrument threshold will be covered by the current threshold, whether to continue?";
                    msgDestAddr = "DestAddress:";
                    msgConnectSuccess = "Connect Successful!";
                    msgCalComplete = "Calibration Complete!";
                    msgResetFortory = "Restore factory settings successfully！";
                    msgConfirmResetFactory = "Confirm recovery factory set?";
                    msgNoTestData = "There is no test data!";
                    msgDataUploadOver = "Test Data Upload Over!";
                    msgConfirmCalibration = "Confirm Calibration?";
                    resPass = "Pass";
                    resFail = "Fail";
                    resWarn = "Warn";
                    // The button caption follows the current link state so the toggle in
                    // Connect_Click reads correctly.
                    if(_link)
                        Connect.Content = "DisConnect";
                    else
                        Connect.Content = "Connect";
                    break;

                case 1:
                    LoadLangFile(@".\lang\zh-cn.xaml");
                    msgChooseWave = "请选择需校验的波长!";
                    msgUsingThre = "{0} 个数据正在使用该阈值\r\n，是否需要修改该阈值?";
                    msgSetSuccess = "设置成功!";
                    msgConnectPort = "连接";
                    msgDisConnectPort = "断开连接";
                    msgChooseDelete = "请选择需删除行!";
                    msgConfirmDelete = "确认删除?";
                    msgConfirmClearData = "确认清空当前测试记录?";
                    msgCoverThre = "仪表阈值将会被当前阈值覆盖,是否继续?";
                    msgDestAddr = "目标地址:";
                    msgConnectSuccess = "连接成功!";
                    msgCalComplete = "校准完成!";
                    msgResetFortory = "恢复出厂设置成功!";
                    msgConfirmResetFactory = "确认恢复出厂设置?";
                    msgNoTestData = "当前无测试数据!";
                    msgDataUploadOver = "数据上传完成!";
                    msgConfirmCalibration = "确定校准?";
                    resPass = "Pass";
                    resFail = "Fail";
                    resWarn = "Warn";
                    if (_link)
                        Connect.Content = "断开连接";
                    else
                        Connect.Content = "连接";
                    break;

                case 2:
                    LoadLangFile(@".\lang\sp.xaml");
                    msgChooseWave = "Por favor seleccionar la longitud de onda que desea revisar!";
                    msgUsingThre = "{0} Se está usando este umbral \r\n，desea cambiar este?";
                    msgSetSuccess = "Configuraciónexitosa!";
                    msgConnectPort = "Conectar";
                    msgDisConnectPort = "Desconectar";
                    msgChooseDelete = " Por favor escoger una línea para ser borrada!";
                    msgConfirmDelete = "Confirma borrar este resultado?";
                    msgConfirmClearData = "Confirma borrar todos los resultados?";
                    msgCoverThre = "El umbral será cambiado por el presente valor, desea continuar?";
                    msgDestAddr = "Dirección de destino";
                    msgConnectSuccess = "Conexiónexitosa!";
                    msgCalComplete = "Calibrado con !";
                    msgResetFortory = "Restauración de la configuración de fábrica exitosa!";
                    msgConfirmResetFactory = "Desea recuperar la configuración de fábrica?";
                    msgNoTestData = "No hay resultados de prueba!";
                    msgDataUploadOver = "Resultados cargados!";
                    resPass = "Pasa";
                    resFail = "Falla";
                    resWarn = "Adv";
                    if (_link)
                        Connect.Content = "Desconectado ";
                    else
                        Connect.Content = "Conexión ";
                    break;
            }

            // The remaining strings come from InitialStrings for the same index.
            InitialStrings(LangChange.SelectedIndex);
        }

        private void CommandBinding_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            
               
        }

        private void CommandBinding_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The bound command toggles the connection the same way the button does, passing null
            // event arguments.
            Connect_Click(this, null);
        }

        private void SetWavelenthNumber_Click(object sender, RoutedEventArgs e)
        {
            if (!_link)
                return;
            try
            {
                // The count is parsed as an int and truncated to one byte, so 300 is sent as 44.
                var num = int.Parse(tbWavelengthNumber.Text);
                var arr = new byte[100];
                arr[0] = (byte) num;
                portDecode.send_cmd((byte) CMDS.CMD_SET_OPM_WAVE_NUM, arr, 1);
            }
            catch (FormatException ex)
            {
                System.Windows.MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SetWavelenth_Click(object sender, RoutedEventArgs e)
        {
            if (!_link)
                return;
            try
            {
                // Byte 0 holds the wavelength's position and bytes 2–3 hold the low two bytes of
                // the wavelength. For example, 1310 is 0x051E and goes out as 0x1E, 0x05; values
                // above 65535 lose their upper bytes.
                int cal = int.Parse(tbWavelength.Text);
                int waveNdex = int.Parse(tbWaveOrder.Text);
                byte[] data = BitConverter.GetBytes(cal);
                var arr = new byte[100];
                arr[0] = (byte) waveNdex;
                arr[1] = 0;
                arr[2] = data[0];
                arr[3] = data[1];
                portDecode.send_cmd((byte) CMDS.CMD_SET_OPM_WAVE, arr, 4);
            }
            catch (FormatException ex)
            {
                System.Windows.MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SetDeviceType_Click(object sender, RoutedEventArgs e)
        {
            if (!_link)
                return;
            try
            {
                var arr = new byte[100];
                // Sends the combo index, 0 or 1 for the two entries in sTypes, in a four-byte
                // frame whose other bytes are zero.
                arr[0] = (byte) cboDeviceType.SelectedIndex;
                portDecode.send_cmd((byte) CMDS.CMD_SET_OPM_TYPE, arr, 4);
            }
            catch (FormatException ex)
            {
                System.Windows.MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void cmd_read_SetWavelenthNumber(byte[] arg, byte addr)
        {
            // Acknowledgement handlers for the three set commands above; each shows sSetSucess in
            // whichever language was last chosen.
            Dispatcher.Invoke(new Action(() =>
            {
                System.Windows.MessageBox.Show(sSetSucess);
            }));
        }

        private void cmd_read_SetWavelenth(byte[] arg, byte addr)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                System.Windows.MessageBox.Show(sSetSucess);
            }));
        }

        private void cmd_read_SetDeviceType(byte[] arg, byte addr)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                System.Windows.MessageBox.Show(sSetSucess);
            }));
        }

        private void LoadXmlDoc()
        {
            // Reads the saved settings into the shared person object and the setting boxes.
            var path = "Setting/CompanyName";
            person.CompanyName = XmlHelper.GetValue(XmlPath, path);

            path = "Setting/UserCompany";
            tbSetCompany.Text = XmlHelper.GetValue(XmlPath, path);

            path = "Setting/UserDeviceType";
            tbSetDeviceType.Text = XmlHelper.GetValue(XmlPath, path);

            path = "Setting/UserSetDeviceSerialNumber";
            tbSetDeviceSerialNumber.Text = XmlHelper.GetValue(XmlPath, path);

            path = "Setting/UserOperator";
            tbSetOperater.Text = XmlHelper.GetValue(XmlPath, path);

            path = "Setting/UserRemarks";
            tbSetRemarks.Text = XmlHelper.GetValue(XmlPath, path);

            path = "Setting/UserFilePath";
            tbSetFilePath.Text = XmlHelper.GetValue(XmlPath,path);

            path = "Setting/Language";
            // Setting the language index here drives the language selection. InitialStrings is
            // called directly so the save and set texts exist even if the selection does not
            // change.
            var val = Convert.ToInt32(XmlHelper.GetValue(XmlPath, path));
            LangChange.SelectedIndex = val;
            InitialStrings(val);

            // Pre-fills the time box in the exact "yyyyMMdd HH:mm" layout that SetDateTime_Click
            // parses by position.
            tbSetDateTime.Text = DateTime.Now.ToString("yyyyMMdd HH:mm");

        }

        private void SaveUserSet()
        {
            // Writes each setting back under the same paths that LoadXmlDoc reads, including the
            // language index. The company name is not written back.
            var path = "Setting/UserCompany";
            XmlHelper.Updata(XmlPath, path, tbSetCompany.Text);

            path = "Setting/UserDeviceType";
            XmlHelper.Updata(XmlPath, path, tbSetDeviceType.Text);

            path = "Setting/UserSetDeviceSerialNumber";
            XmlHelper.Updata(XmlPath, path, tbSetDeviceSerialNumber.Text);

            path = "Setting/UserOperator";
            XmlHelper.Updata(XmlPath, path, tbSetOperater.Text);

            path = "Setting/UserRemarks";
            XmlHelper.Updata(XmlPath, path, tbSetRemarks.Text);

            path = "Setting/UserFilePath";
            XmlHelper.Updata(XmlPath, path, tbSetFilePath.Text);

            path = "Setting/Language";
            XmlHelper.Updata(XmlPath, path, LangChange.SelectedIndex.ToString());

            System.Windows.MessageBox.Show(sSaveSucess);

        }


        private void SaveUserSet_Click(object sender, RoutedEventArgs e)
        {
            // save
            try
            {
                // A failure in any write shows the exception text; settings written before the
                // failure stay saved.
                SaveUserSet();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK);
            }
        }

        private void BrowseFilePath_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
                folderBrowserDialog1.ShowDialog();
                // The path box changes only when a folder was chosen. A dialog closed without a
                // selection leaves an empty path, and the box is kept.
                if (folderBrowserDialog1.SelectedPath != string.Empty)
                {
                    tbSetFilePath.Text = folderBrowserDialog1.SelectedPath;
                    
                }
            }
            catch (FormatException ex)
            {
                System.Windows.MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK);
            }
        }
        private void InitialStrings(int iLang)
        {
            // Cases 0 and 1 set all four texts. Case 2 sets only the save-success text, and any
            // other index changes nothing, so untouched strings keep the values from an earlier
            // call.
            switch (iLang)
            {
                default:
                    break;
                case 0:
                    sSaveSucess = "Save sucess";
                    sSaveFail = "Save failed";
                    sSetSucess = "Set sucess";
                    sSwitchWaveSucess = "Switch wavelength sucess!";
                    break;
                case 1:
                    sSaveSucess = "保存成功";
                    sSaveFail = "保存失败";
                    sSetSucess = "设置成功";
                    sSwitchWaveSucess = "波长切换成功";
                    break;
                case 2:
                    sSaveSucess = "保存成功";
                    break;
            }
        }

        private void SetDateTime_Click(object sender, RoutedEventArgs e)
        {
            if (!_link)
                return;
            var arr = new byte[256];
            String DateTimeStr = tbSetDateTime.Text;
            try
            {
                // Reads fixed positions from "yyyyMMdd HH:mm": index 2 gives the two-digit year, 4
                // the month, 6 the day, 9 the hour and 12 the minute. Text too short or
                // non-numeric raises an exception, which is shown in a dialog.
                byte Year =    Convert.ToByte(DateTimeStr.Substring(2, 2));
                byte Month =   Convert.ToByte(DateTimeStr.Substring(4, 2));
                byte Day =     Convert.ToByte(DateTimeStr.Substring(6, 2));
                byte Hour =    Convert.ToByte(DateTimeStr.Substring(9,2));
                byte Minute =  Convert.ToByte(DateTimeStr.Substring(12, 2));
                arr[0] = Year;
                arr[1] = Month;
                arr[2] = Day;
                arr[3] = Hour;
                arr[4] = Minute;
                portDecode.send_cmd((byte) CMDS.CMD_SET_TIME, arr, 5);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void cmd_set_time(byte[] arg, byte addr)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                // Acknowledges CMD_SET_TIME with a fixed Chinese text regardless of the chosen
                // language.
                System.Windows.MessageBox.Show("设置成功！");
            }));
        }

        private void DPort_Tick(object sender, EventArgs e)
        {
            // The SerialComm key lists serial devices as value names with port names as data. If
            // the key is missing, nothing changes.
            using (RegistryKey keyCom = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Hardware\\DeviceMap\\SerialComm"))
            {
                if (keyCom == null)
                    return;
            

                var strSerialPortName = keyCom.GetValueNames();
                // The list is rebuilt only when the number of ports differs from the number shown,
                // so the selection survives ticks where the count is unchanged.
                if (MySerialPorts.Items.Count == strSerialPortName.Length)
                    return;
                MySerialPorts.Items.Clear();
            

                foreach (string sName in strSerialPortName)
                {
                    string strSerialPortDeviceName = (string)keyCom.GetValue(sName);
                    MySerialPorts.Items.Add(strSerialPortDeviceName);
                }
            }
        }

        private void UpThreshold_Click(object sender, RoutedEventArgs e)
        {
            if (!_link)
                return;
            // Switches to the threshold tab and clears the grid. It then arms the timer's download
            // branch at set 1, with no request outstanding, so the next tick sends the first
            // CMD_READTHR.
            tabControl.SelectedIndex = 1;
            dtThre.Rows.Clear();
            _updataLimit = true;
            _updataLimitNumber = 1;
            _updataLimitState = true;
        }

        private void LoadLvData()
        {
            // The twelve columns define the positional order that SaveData_Click copies into its
            // localized headers.
            dtData = new DataTable();
            dtData.Columns.Add("SerialNum");
            dtData.Columns.Add("DataName");
            dtData.Columns.Add("DateTimet");
            dtData.Columns.Add("Wavelength");
            dtData.Columns.Add("ReferenceValue");
            dtData.Columns.Add("PowerValue");
            dtData.Columns.Add("RelativePowerValue");
            dtData.Columns.Add("CompanyName");
            dtData.Columns.Add("DeviceType");
            dtData.Columns.Add("DeviceSerialNumber");
            dtData.Columns.Add("Operator");
            dtData.Columns.Add("Remarks");

            LvUpLoadData.ItemsSource = dtData.DefaultView;

        }

        private void SaveData_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing is saved when the list is empty.
                int iCount = LvUpLoadData.Items.Count;
                if (iCount==0)
                {
                    return;
                }

                System.Data.DataTable dt1 = new System.Data.DataTable();

                var filedStr = new System.Collections.Generic.List<string>();
                // The header names follow the language index; cases 0–2 each add twelve names.
                switch (LangChange.SelectedIndex)
                {
                    case 0:
                        filedStr.Add("Number");
                        filedStr.Add("DataName");
                        filedStr.Add("Date/Time");
                        filedStr.Add("Wavelength");
                        filedStr.Add("ReferenceValue");
                        filedStr.Add("PowerValue");
                        filedStr.Add("RelativeValue");
                        filedStr.Add("CompanyName");
                        filedStr.Add("DeviceType");
                        filedStr.Add("DeviceSerialNumber");
                        filedStr.Add("Operater");
                        filedStr.Add("Remarks");

                        break;
                    case 1:
                        filedStr.Add("序号");
                        filedStr.Add("数据名称");
                        filedStr.Add("日期/时间");
                        filedStr.Add("波长");
                        filedStr.Add("参考值");
                        filedStr.Add("功率值");
                        filedStr.Add("相对功率值");
                        filedStr.Add("公司名称");
                        filedStr.Add("仪表类型");
                        filedStr.Add("仪表序列号");
                        filedStr.Add("操作人");
                        filedStr.Add("备注");
                        break;
                    case 2:
                        filedStr.Add("Resultado No");
                        filedStr.Add("Nombre");
                        filedStr.Add("Fecha/Hora");
                        filedStr.Add("Longitud de onda");
                        filedStr.Add("Valor de referencia");
                        filedStr.Add("Valor de potencia");
                        filedStr.Add("Valor relativo");
                        filedStr.Add("Empresa");
                        filedStr.Add("Tipo de equipo");
                        filedStr.Add("Número de serie");
                        filedStr.Add("Operador");
                        filedStr.Add("Observaciones");
                        break;
                        
                }

                // Row values are copied by position into the localized columns, so both tables
                // must keep the same column count and order.
                foreach (var val in filedStr) dt1.Columns.Add(val);
                for (int i = 0; i < iCount; i++)
                {
                    DataRowView dataRowView = LvUpLoadData.Items[i] as System.Data.DataRowView;
                    if (dataRowView != null)
                    {
                        object[] arrayItems = dataRowView.Row.ItemArray;
                        dt1.Rows.Add(arrayItems);
                    }
                }

                string sDateTimeName = DateTime.Now.ToString("yyyyMMddHHmmss");
                // The file is named after the current local time, to the second, inside the folder
                // chosen in the settings.
                string selectedPath = tbSetFilePath.Text + "\\" + sDateTimeName + ".xls";

                ExcelHelper.DataTableToExcel(dt1, "", selectedPath);

                System.Windows.MessageBox.Show(sSaveSucess);
            }
            catch (Exception exp)
            {
                // Any failure while building or writing the file shows only sSaveFail.
                System.Windows.MessageBox.Show(sSaveFail);
            }
        }

        private void cmd_read_UpdateHistoryData(byte[] arg, byte addr)
        {
            try
            {
                // A null payload ends the history upload. If no record was requested beyond index
                // 0, a no-data dialog is shown.
                if (arg == null)
                {
                    if (iReadHistoryIndex == 0)
                    {
                        System.Windows.MessageBox.Show("设备中无数据!");
                    }

                    return;
                }

                int iIndex = 0;
                // Layout: three floats at 0, 4 and 8 (power, reference and relative value) and a
                // 16-bit wavelength index at 12. Five date bytes follow at 14–18 and an
                // 8-character ASCII name at 19–26.
                Single fDBM = BitConverter.ToSingle(arg, iIndex);
                iIndex += 4;
                Single fPeakDBM = BitConverter.ToSingle(arg, iIndex);
                iIndex += 4;
                Single fRelativeDBM = BitConverter.ToSingle(arg, iIndex);
                iIndex += 4;
                Int16 iWavelengthIndex = BitConverter.ToInt16(arg, iIndex);
                iIndex += 2;
                // Each date byte is padded to two digits after a "20" prefix. For example, bytes
                // 5, 7, 9, 8 and 3 give "20050709 08:03".
                string sDateTimes = "20" + arg[iIndex].ToString("D2") + arg[iIndex + 1].ToString("D2") + arg[iIndex + 2].ToString("D2") + " " + arg[iIndex + 3].ToString("D2") + ":" + arg[iIndex + 4].ToString("D2");
                iIndex += 5;
                string sDataName = System.Text.Encoding.ASCII.GetString(arg, iIndex, 8);
                Dispatcher.Invoke(new Action(() =>
                {
                    // The row number is the current list count plus one. The wavelength is looked
                    // up in the list that cmd_link filled, so an index outside that list throws
                    // and lands in the catch below.
                    dtData.Rows.Add((LvUpLoadData.Items.Count + 1).ToString(), sDataName,
                        sDateTimes, this.cboCommonPower.Items[iWavelengthIndex], fPeakDBM.ToString("F2"), 
                        fDBM.ToString("F2"),
                        fRelativeDBM.ToString("F2"), tbSetCompany.Text, tbSetDeviceType.Text,
                        tbSetDeviceSerialNumber.Text, tbSetOperater.Text, tbSetRemarks.Text);
                }));

                // Increments the index before converting it and sends its low two bytes to request
                // the next record. Each reply therefore triggers the next request until a null
                // reply arrives.
                byte[] arrIndex = BitConverter.GetBytes(iReadHistoryIndex += 1);
                portDecode.send_cmd((byte) CMDS.CMD_UPDATE_OPM, arrIndex, 2);
                
            }
            catch (Exception exp)
            {
                System.Windows.MessageBox.Show("cmd_read_UpdateHistoryData error" + exp.ToString());
            }
        }

        private void Timer1Out(object source, ElapsedEventArgs e)
        {
            // Only one branch runs per tick. A threshold download comes first, then a data upload,
            // then the live reading poll, which runs only while linked.
            if (_updataLimit)
            {
                if (!_updataLimitState)
                    return;
                // Once sets 1–10 have been read, it stops the download and fills the grid on the
                // UI thread through _updateUiDelegate.
                if (_updataLimitNumber > 10)
                {
                    _updataLimit = false;
                    Dispatcher.Invoke(_updateUiDelegate);
                    return;
                }
                // The flag is cleared before the send so later ticks wait for cmd_readthr instead
                // of repeating the request.
                _updataLimitState = false;
                var arr = new byte[100];
                arr[0] = _updataLimitNumber;
                arr[1] = 0;
                portDecode.send_cmd((byte) CMDS.CMD_READTHR, arr, 2);
            }
            else if (_uploadData)
            {
                // Requests the record numbered by _upDataIndex, sending its two bytes, on every
                // tick while the upload is active.
                byte[] data = BitConverter.GetBytes(_upDataIndex);
                portDecode.send_cmd((byte) CMDS.CMD_UPDATE_OPM, data, 2);
            }
            else
            {
                if (!_link)
                    return;
                // Requests live readings with the two-byte index 0xFF, 0xFF; the reply is handled
                // by cmd_read_dbm.
                var arr = new byte[100];
                arr[0] = 0xff;
                arr[1] = 0xff;
                
                    portDecode.send_cmd((byte) CMDS.CMD_READ_dbm, arr, 2);
                

            }
        }

        private void UpData_Click(object sender, RoutedEventArgs e)
        {
            // Clears the list and requests history record 0. cmd_read_UpdateHistoryData then
            // chains the requests for the following records.
            dtData.Rows.Clear();
            iReadHistoryIndex = 0;
            byte[] arrIndex = BitConverter.GetBytes(iReadHistoryIndex);
            portDecode.send_cmd((byte) CMDS.CMD_UPDATE_OPM, arrIndex, 2);
        }

        private void SwitchWave_Click(object sender, RoutedEventArgs e)
        {
            if (!_link)
                return;
            if (cboCommonPower.SelectedIndex == -1)
            {
                System.Windows.MessageBox.Show(msgChooseWave, Caption, MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            if (cboCommonPower.Text == "")
                return;
            
            try
            {
                // Sends the position of the selected wavelength in the cmd_link list as one byte.
                var arr = new byte[100];
                var index = cboCommonPower.SelectedIndex;
                arr[0] = (byte)index;
                portDecode.send_cmd((byte) CMDS.CMD_Change_OPM_WAVE, arr, 1);
            }
            catch (FormatException ex)
            {
                System.Windows.MessageBox.Show(ex.Message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        private void cmd_read_SwitchWave(byte[] arg, byte addr)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                // Shows sSwitchWaveSucess, which case 2 of InitialStrings does not set.
                System.Windows.MessageBox.Show(sSwitchWaveSucess);
            }));
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
           
            
           
            if (dtData.Rows.Count == 0)
                return;
            // An unselected list shows a prompt, and the user must also confirm before anything is
            // removed.
            var drv = (System.Data.DataRowView)LvUpLoadData.SelectedItem;
            if (drv == null)
            {
                System.Windows.MessageBox.Show(msgChooseDelete, Caption, MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            if (System.Windows.MessageBox.Show(msgConfirmDelete, Caption, MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning) == MessageBoxResult.Cancel)
                return;

            var item = drv.Row.ItemArray;

            // 这样一次只能删除一条。。
            var val = item[0];
            // SerialNum is 1-based and matches the row position, so value minus one is both the
            // local row index and the device index. For example, deleting row "3" removes row 2
            // and sends 0x02, 0x00.
            dtData.Rows.RemoveAt(Convert.ToInt32(val)- 1);

            var arr = new byte[100];
            arr[0] = (byte) (Convert.ToInt32(val) - 1);
            arr[1] = (byte) ((Convert.ToInt32(val) - 1) >> 8);
            portDecode.send_cmd((byte) CMDS.CMD_DEL, arr, 2);

            // Renumbers the remaining rows 1 to n so the next delete still maps each serial number
            // to its position.
            for (int i = 0; i < dtData.Rows.Count; i++)
            {
                dtData.Rows[i]["SerialNum"] = (i+1).ToString();
            }

        }
    }
}
