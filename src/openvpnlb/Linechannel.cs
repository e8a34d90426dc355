/*
 * Holds a channel's type and name as two settable strings with no checks or defaults, so both
 * start out null.
 */
namespace openvpnlb
{
   public class Linechannel
    {
     private  string channelType;
   private string channelName;
        public string ChannelType
        {
            get { return this.channelType; }
            
            set { this.channelType = value; }
      }
     public string ChannelName
        {
            get { return this.channelName; }

            set { this.channelName = value; }
        }
    }
}
