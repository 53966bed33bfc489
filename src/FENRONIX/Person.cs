/*
 * A bindable record of a company name, a byte address and two progress counters; every setter
 * stores the value and then raises PropertyChanged with the property's own name.
 */
namespace FENRONIX
{
    public class Person : NotifyPropertyChanged
    {
        //公司名称

        private string sCompanyName;
        public string CompanyName
        {
            get { return sCompanyName; }
            set
            {
                sCompanyName = value;
                // This is raised even when the value did not change. The string must match the
                // property name exactly, or bindings will not refresh.
                OnPropertyChanged("CompanyName");
            }
        }

        //仪表地址

        private byte bCom_address;
        public byte Com_address
        {
            get { return bCom_address; }
            set
            {
                bCom_address = value;
                OnPropertyChanged("Com_address");
            }
        }

        //阈值读取进度

        private byte bProcess;
        public byte Process
        {
            get { return bProcess; }
            set
            {
                bProcess = value;
                OnPropertyChanged("Process");
            }
        }

        //上传进度

        private int nProgress;
        public int Progress
        {
            get { return nProgress; }
            set
            {
                nProgress = value;
                OnPropertyChanged("Progress");
            }
        }

    }
}
