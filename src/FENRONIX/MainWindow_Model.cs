/*
 * Holds the progress bar's minimum, maximum and current scan value for data binding; each setter
 * stores the value and then raises a change notice under the property's name, so a bound view
 * refreshes.
 */
namespace FENRONIX
{
    public class MainWindow_Model : NotifyPropertyChanged
    {
        //进度条最大值

        private int nProgressMaxValue;
        public int ProgressMaxValue
        {
            get { return nProgressMaxValue; }
            set
            {
                nProgressMaxValue = value;
                // The string must match the property name exactly, or bound controls will not
                // update.
                OnPropertyChanged("ProgressMaxValue");
            }
        }

        //进度条最小值

        private int nProgressMinValue;
        public int ProgressMinValue
        {
            get { return nProgressMinValue; }
            set
            {
                nProgressMinValue = value;
                OnPropertyChanged("ProgressMinValue");
            }
        }

        //进度条Scanningl值

        private int nProgressScanValue;
        public int ProgressScanValue
        {
            get { return nProgressScanValue; }
            set
            {
                nProgressScanValue = value;
                OnPropertyChanged("ProgressScanValue");
            }
        }

    }
}
