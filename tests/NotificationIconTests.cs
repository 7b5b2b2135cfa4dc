/*
 * NUnit tests drive NotificationIcon through reflection: they read its private notifyIcon and
 * randomThread fields, click its context menu items and call NotifyIcon's protected OnMouseClick.
 * Each test builds its own instance. Two tests start the random thread from the first menu item
 * and then stop it, either by clicking that item again or by clicking Exit inside a running
 * message loop, waiting up to five seconds for the thread to end.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

namespace SunTray
{
    [TestFixture]
    public class NotificationIconTests
    {
        /// <summary>
        /// Reads a private instance field by its exact name; GetField returns null for an unknown
        /// name, so a renamed field fails here with NullReferenceException.
        /// </summary>
        static object Field(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        [Test]
        public void StartShowsIconAndMenu()
        {
            NotifyIcon icon = (NotifyIcon)Field(new NotificationIcon(), "notifyIcon");
            Assert.AreEqual(32, icon.Icon.Width);
            Menu.MenuItemCollection items = icon.ContextMenu.MenuItems;
            Assert.AreEqual(2, items.Count);
            Assert.AreEqual("Véletlen SÜN!", items[0].Text);
            Assert.AreEqual("Kilépés", items[1].Text);
        }

        [Test]
        public void SecondCopyReturnsAtOnce()
        {
            // Holding the named mutex on this thread makes Main see another copy running; Join
            // succeeding within five seconds shows Main returned instead of running.
            using (Mutex held = new Mutex(true, "SunTray"))
            {
                Thread second = new Thread(() => NotificationIcon.Main(new string[0]));
                second.IsBackground = true;
                second.Start();
                Assert.IsTrue(second.Join(5000));
            }
        }

        [Test]
        public void LeftClickPlaysClipRightClickDoesNot()
        {
            string played = Path.GetTempFileName();
            // Only the path is kept, so the file existing afterwards shows a click wrote to it.
            File.Delete(played);
            Environment.SetEnvironmentVariable("WINMM_OUT", played);
            NotifyIcon icon = (NotifyIcon)Field(new NotificationIcon(), "notifyIcon");
            MethodInfo click = typeof(NotifyIcon).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance);
            click.Invoke(icon, new object[] { new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0) });
            Assert.IsFalse(File.Exists(played));
            click.Invoke(icon, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
            byte[] clip = (byte[])new ComponentResourceManager(typeof(NotificationIcon)).GetObject("sun_wav");
            Assert.AreEqual(clip, File.ReadAllBytes(played));
            File.Delete(played);
        }

        [Test]
        public void RandomItemTogglesThread()
        {
            NotificationIcon app = new NotificationIcon();
            MenuItem random = ((NotifyIcon)Field(app, "notifyIcon")).ContextMenu.MenuItems[0];
            using (ExecutionContext.SuppressFlow())
                random.PerformClick();
            Thread t = (Thread)Field(app, "randomThread");
            Assert.IsTrue(random.Checked && t.IsAlive);
            random.PerformClick();
            Assert.IsFalse(random.Checked);
            Assert.IsTrue(t.Join(5000));
        }

        [Test]
        public void ExitEndsLoopAndThread()
        {
            NotificationIcon app = new NotificationIcon();
            Menu.MenuItemCollection items = ((NotifyIcon)Field(app, "notifyIcon")).ContextMenu.MenuItems;
            using (ExecutionContext.SuppressFlow())
                items[0].PerformClick();
            Thread t = (Thread)Field(app, "randomThread");
            EventHandler exit = null;
            // The handler removes itself first so Exit is clicked only once, on the loop's first
            // idle.
            exit = delegate { Application.Idle -= exit; items[1].PerformClick(); };
            Application.Idle += exit;
            Application.Run();
            Assert.IsTrue(t.Join(5000));
        }
    }
}
