/*
 * A Windows Forms button shown as a command link, whose Note text is passed to the native control
 * through a Win32 message.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace PsmDeviceExe
{
    public class SelectButton : Button
    {
        [DllImport("user32.dll", CharSet=CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd,int Msg,IntPtr wParam, string lParam);
    
        public const int BCM_SETNOTE = 5641;
    
        private string _Note;
        public string Note
        {
            set
            {
                _Note = value;
                // The note is sent on every set; reading Handle creates the control's native
                // window if it does not exist yet.
                SendMessage(this.Handle,BCM_SETNOTE, IntPtr.Zero, value);
            }
            get
            {
                return _Note;
            }
        }
    
        public SelectButton()
        {
            // System drawing lets the native control render the command-link style that
            // CreateParams adds.
            FlatStyle = FlatStyle.System;
        }
    
        protected override CreateParams CreateParams
        {
           get
           {
              CreateParams cp = base.CreateParams;
              // Set BS_COMMANDLINK
              cp.Style |= 0x0000000E;
              return cp;
           }
        }
    }
}
