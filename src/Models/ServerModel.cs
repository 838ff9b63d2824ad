/*
 * Holds one server entry from the list responses. It keeps the server's id, host name and IP,
 * port, status integers, country, telecom and protocol, two connection config strings, a ping
 * value and three display strings. It implements INotifyPropertyChanged, but only Name,
 * SelectedImage and CountryImage raise the event. Every other setter just stores its value, so a
 * bound view sees a change to Ping or ServerStatus only when it reads the property again.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ikev2VPN.Models
{
    public class ServerModel : INotifyPropertyChanged
    {
        private int id;
        private string name;
        private string hostdomain;
        private string hostip;
        private int v2_port;
        private int is_active;
        private int is_status;
        private string country;
        private string pd_name;
        private string telecom;
        private string protocol;
        private string config;
        private string v2_config;
        private double ping;
        private string selectedImage;
        private string countryImage;
        private string serverStatus;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name
        {
            get { return name; }
            set
            {
                // The comparison skips the event when the value is unchanged, so setting the same
                // name twice notifies only once; SelectedImage and CountryImage follow the same
                // rule.
                if (value != name)
                {
                    name = value;
                    NotifyPropertyChanged();
                }
            }
        }
        public int Id
        {
            get { return id; }
            set { id = value; }
        }
        public string Hostdomain
        {
            get { return hostdomain; }
            set { hostdomain = value; }
        }
        public string Hostip
        {
            get { return hostip; }
            set { hostip = value; }
        }
        public int Is_active
        {
            get { return is_active; }
            set { is_active = value; }
        }
        public int V2Port
        {
            get { return v2_port; }
            set { v2_port = value; }
        }
        public int Is_status
        {
            get { return is_status; }
            set { is_status = value; }
        }
        public string Protocol
        {
            get { return protocol; }
            set { protocol = value; }
        }
        public string Config
        {
            get { return config; }
            set { config = value; }
        }
        public string V2Config
        {
            get { return v2_config; }
            set { v2_config = value; }
        }
        public string Country
        {
            get { return country; }
            set { country = value; }
        }

        public string Pd_name
        {
            get { return pd_name; }
            set { pd_name = value; }
        }
        public string Telecom
        {
            get { return telecom; }
            set { telecom = value; }
        }
        /// <summary>
        /// Ping is a double that stays 0 until something sets it.
        /// </summary>
        public double Ping
        {
            get { return ping; }
            set { ping = value; }
        }

        public string SelectedImage
        {
            get { return selectedImage; }
            set
            {
                if (value != selectedImage)
                {
                    selectedImage = value;
                    NotifyPropertyChanged();
                }
            }
        }
        public string CountryImage
        {
            get { return countryImage; }
            set
            {
                if (value != countryImage)
                {
                    countryImage = value;
                    NotifyPropertyChanged();
                }
            }
        }
        public string ServerStatus
        {
            get { return serverStatus; }
            set { serverStatus = value; }
        }
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so Name's setter raises the event
        /// for "Name". The null-conditional call skips raising when nothing has subscribed.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
