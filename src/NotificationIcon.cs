/*
 * A system tray application shows an icon whose left click plays an embedded sound, and whose
 * checkable menu item starts a background loop that replays the sound at random intervals. Main
 * lets only one instance run, using a named mutex. It runs a message loop without any form and
 * disposes the icon when that loop ends. All playback goes through Winmm.PlayRes, which passes the
 * resource bytes to PlaySound from memory and keeps them pinned. The exit item aborts the loop
 * thread, if it is alive, before ending the message loop.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.Resources;
using System.Threading;
using System.ComponentModel;

namespace SunTray
{
    public sealed class NotificationIcon
    {
        
        private NotifyIcon notifyIcon;
        private ContextMenu notificationMenu;
        private Thread randomThread;
        
        /// <summary>
        /// Runs until aborted: each pass sleeps a random 5 to 14 minutes, since the upper bound of
        /// Next is exclusive, and then plays the sound.
        /// </summary>
        private void RandomThread()
        {
        	
			ComponentResourceManager resources = new ComponentResourceManager(typeof(NotificationIcon));
			while(true)
			{
				System.Random r = new Random();
				int wait = r.Next(5,15);
				// Converts minutes to milliseconds; for example, 7 becomes 7 * 1000 * 60 = 420000
				// ms.
				wait *= 1000 * 60;
				Thread.Sleep(wait);
				Winmm.PlayRes((byte[])resources.GetObject("sun_wav"));
				
			}
        }
        public NotificationIcon()
        {
            notifyIcon = new NotifyIcon();
            notificationMenu = new ContextMenu(InitializeMenu());
            notifyIcon.MouseClick += new MouseEventHandler(IconClick);
            ComponentResourceManager resources = new ComponentResourceManager(typeof(NotificationIcon));
            notifyIcon.Icon = (Icon)resources.GetObject("sun2");
            notifyIcon.ContextMenu = notificationMenu;
        }
        private MenuItem[] InitializeMenu()
        {
        	MenuItem random = new MenuItem();
        	random.Checked = false;
        	random.Text = "Véletlen SÜN!";
        	random.Click += new EventHandler(RandomClick);
            MenuItem[] menuItems = new MenuItem[]
            {
            	random,
                
                new MenuItem("Kilépés", new EventHandler(menuExitClick))
            };
            return menuItems;
        }
        [STAThread]
        public static void Main(string[] args)
        {
            bool isFirstInstance;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Asking for initial ownership of the named mutex reports whether another process
            // already holds it. When isFirstInstance is false, the second start returns without
            // showing an icon.
            using (Mutex mutex = new Mutex(true, "SunTray",out isFirstInstance))
            {
            	
            	if(isFirstInstance)
	            {
	            	NotificationIcon notificationIcon = new NotificationIcon();
	                notificationIcon.notifyIcon.Visible = true;
	                // With no form, Run keeps the message loop going until Application.Exit is
	                // called from the exit menu item.
	                Application.Run();
	                // Disposing removes the icon from the tray after the message loop returns.
	                notificationIcon.notifyIcon.Dispose();
	            }
            	else return;
            }
        }
        
        private void menuExitClick(object sender, EventArgs e)
        {
            if(randomThread != null && randomThread.IsAlive)randomThread.Abort();            
        	Application.Exit();
        }
        
        private void IconClick(object sender, EventArgs e)
        {
            // Right clicks return early, so they only open the context menu.
            if ((e as MouseEventArgs).Button == MouseButtons.Right)
            	return;
            
            notifyIcon.BalloonTipText = "SÜN!";
            notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
            ComponentResourceManager resources = new ComponentResourceManager(typeof(NotificationIcon));
            Winmm.PlayRes((byte[])resources.GetObject("sun_wav"));
        }
        
        private void RandomClick(object sender, EventArgs e)
        {
            if ((sender as MenuItem).Checked)
            {
            	(sender as MenuItem).Checked = false;
            	// The checked state is set only when a thread is started, so randomThread here is the running
            	// loop.
            	this.randomThread.Abort();
            }
            else
            {
              	(sender as MenuItem).Checked = true;
            	// A new thread is created each time the item is checked, because unchecking aborts
            	// the previous one.
            	randomThread = new Thread(new ThreadStart(this.RandomThread));
				randomThread.Start();
            }
        }
        
    	public class Winmm
	    {
			[DllImport("Winmm.dll", EntryPoint = "PlaySound")]
			public static extern bool PlaySound(byte[] data, IntPtr hMod, uint dwFlags);
			public const uint SND_ASYNC = 0x0001;
			public const uint SND_MEMORY = 0x0004;
			/// <summary>
			/// Holds the pin on the buffer of the clip started most recently, so the collector
			/// cannot move it while PlaySound reads it.
			/// </summary>
			private static GCHandle playing;
			public static void PlayRes(byte[] byteStream)
			{
				// SND_ASYNC returns at once while the sound plays from the passed buffer, so the
				// buffer stays pinned until a new call, which stops any clip still playing.
				lock(typeof(Winmm))
				{
					GCHandle old = playing;
					playing = GCHandle.Alloc(byteStream, GCHandleType.Pinned);
					PlaySound(byteStream,IntPtr.Zero, SND_ASYNC | SND_MEMORY);
					// The old buffer is freed only after PlaySound has been given the new one, and
					// that call stops the old clip first.
					if(old.IsAllocated)old.Free();
				}
			}
	    }
    }
}
