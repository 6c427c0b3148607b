/*
 * Exercises Form1 end to end through FormRunner, with UsbHidDevice answering from the static
 * machine class. Tests that change its static fields restore them in finally, since later tests
 * see the same values. Nothing here clears Flash between tests, so the load test depends on the
 * erase command.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using UsbHid;
using Xunit;

namespace _11090306.Tests
{
    public class FormTests
    {
        [Fact]
        public void StartShowsTheNewFirmwareAndFirstMessage()
        {
            using (Form1 Form = FormRunner.Start())
            {
                Assert.Equal("Airmove 2 Firmware Loader", Form.Text);
                Assert.Equal("1108995024", FormRunner.Find<TextBox>(Form, "edtVersion").Text);
                Assert.Equal("V1.2.4", FormRunner.Find<StatusStrip>(Form, "StatStrp").Items["StatStrpAM2FLVersion"].Text);
                Assert.Equal("First try connect to machine.", FormRunner.Find<Label>(Form, "LblCurrentMessage").Text);
            }
        }

        [Fact]
        public void ConnectReadsBothVersionsAndShowsThem()
        {
            bool ChangedOffUiThread = false;
            using (Form1 Form = FormRunner.Start())
            {
                // InvokeRequired is true only off the form's creating thread, so the flag stays
                // false only if each answer reaches the UI thread before a property changes.
                Form.PropertyChanged += (sender, e) => ChangedOffUiThread |= Form.InvokeRequired;   //answers arrive on the receive thread
                FormRunner.Connect(Form);
                Assert.False(ChangedOffUiThread);
                Assert.Equal(Airmove2Machine.FirmwareVersion, Form.CurrentFirmwareVersion);
                Assert.Equal(Airmove2Machine.BootloaderVersion, Form.BootLoaderVersion);
                Assert.Equal(Airmove2Machine.FirmwareVersion.ToString(), FormRunner.Find<TextBox>(Form, "edtCurrentFirmwareVersion").Text);
                Assert.Equal(Airmove2Machine.BootloaderVersion.ToString(), FormRunner.Find<TextBox>(Form, "edtBootloaderVersion").Text);
                Assert.Equal("Ready to load 1108995024.", FormRunner.Find<Label>(Form, "LblCurrentMessage").Text);
                Assert.True(FormRunner.Find<Button>(Form, "BtnLoadFormware").Enabled);
            }
        }

        [Fact]
        public void ConnectWithMachineUnpluggedTimesOutToIdle()
        {
            // With PluggedIn false, UsbHidDevice.Connect returns without raising OnConnected, so
            // the form never hears back.
            Airmove2Machine.PluggedIn = false;
            try
            {
                using (Form1 Form = FormRunner.Start())
                {
                    FormRunner.Find<Button>(Form, "BtnConnectToAirmove").PerformClick();
                    // The form enters CONNECT first, then falls back to IDLE on its own within
                    // five seconds.
                    Assert.True(FormRunner.PumpUntil(() => Form.SystemState == Form1.tSystemStates.CONNECT));
                    Assert.True(FormRunner.PumpUntil(() => Form.SystemState == Form1.tSystemStates.IDLE, 5000));
                }
            }
            finally
            {
                Airmove2Machine.PluggedIn = true;
            }
        }

        [Fact]
        public void ConnectToNewerFirmwareShowsMessage()
        {
            uint Firmware = Airmove2Machine.FirmwareVersion;
            List<string> Captions = new List<string>();
            // This is one above the 1108995024 in edtVersion, so the machine reports newer
            // firmware. One dialog must appear, and Connect still asserts READY_FORFIRMWARE.
            Airmove2Machine.FirmwareVersion = 1108995025;
            try
            {
                using (Form1 Form = FormRunner.Start())
                using (FormRunner.WatchDialogs(Form, Dialog => { Captions.Add(Dialog.Text); Dialog.Close(); }))
                {
                    FormRunner.Connect(Form);
                    Assert.Equal(new[] { "Firmware version" }, Captions);
                }
            }
            finally
            {
                Airmove2Machine.FirmwareVersion = Firmware;
            }
        }

        [Fact]
        public void ReceivedFrameWithBadCrcIsIgnored()
        {
            using (Form1 Form = FormRunner.Start())
            {
                // Reflection reaches the private handler, so a frame can be fed in synchronously
                // without the device's receive thread.
                MethodInfo DataReceived = typeof(Form1).GetMethod("DeviceDataReceived", BindingFlags.Instance | BindingFlags.NonPublic);
                // Laid out like the machine's replies: report ID 0x00, then a framed 0x82 reply
                // whose data 34 12 00 00 is 0x1234 little-endian.
                byte[] Frame = new byte[] { 0x00 }.Concat(new PIC32_Message(0x82, new byte[] { 0x34, 0x12, 0, 0 }, 4).MessageData).ToArray();

                DataReceived.Invoke(Form, new object[] { Frame });
                Assert.Equal(0x1234u, Form.BootLoaderVersion);

                // Frame[3] is the first data byte after report ID, SOH and command. Making it 0x35
                // leaves the CRC stale, so the frame must be dropped and the version must not
                // become 0x1235.
                Frame[3] = 0x35;
                DataReceived.Invoke(Form, new object[] { Frame });
                Assert.Equal(0x1234u, Form.BootLoaderVersion);
            }
        }

        [Fact]
        public void LoadFirmwareProgramsAndVerifiesTheMachine()
        {
            List<string> Captions = new List<string>();
            int Progress = 0;
            using (Form1 Form = FormRunner.Start())
            using (FormRunner.WatchDialogs(Form, Dialog => { Captions.Add(Dialog.Text); Dialog.Close(); }))
            {
                ProgressBar Bar = FormRunner.Find<ProgressBar>(Form, "PrgBarBootload");
                FormRunner.Connect(Form);
                // This address lies in the gap between the image's two ranges, so it disappears
                // only if the load sends the erase command.
                Airmove2Machine.Flash[0x1D000200] = 0x00;   //erased by the load

                FormRunner.Find<Button>(Form, "BtnLoadFormware").PerformClick();
                // The highest bar value seen while pumping is kept, so progress shown only during
                // the load still counts. RESET_APP marks the end of the load.
                Assert.True(FormRunner.PumpUntil(() => { Progress = System.Math.Max(Progress, Bar.Value); return Form.SystemState == Form1.tSystemStates.RESET_APP; }));

                Assert.Equal(new[] { "Airmove 2" }, Captions);
                Assert.Equal("1108995024 loaded. Close Airmove 2 Firmware Loader.", FormRunner.Find<Label>(Form, "LblCurrentMessage").Text);
                Assert.True(Progress > 0);
            }
            // the image: 0x1D000000-0x1D0001FF and 0x1D000400-0x1D00047F, each byte the low byte of its address
            Assert.Equal(640, Airmove2Machine.Flash.Count);
            // 640 is 0x200 plus 0x80 bytes. The byte cast keeps the key's low byte, so 0x1D000401
            // must hold 0x01. Flash is static, so it is still readable after the form is disposed.
            Assert.All(Airmove2Machine.Flash, Cell => Assert.Equal((byte)Cell.Key, Cell.Value));
            Assert.DoesNotContain(Airmove2Machine.Flash.Keys, Address => Address >= 0x1D000200 && Address < 0x1D000400);
        }

        [Fact]
        public void HelpAboutShowsTheLoaderAndClosesOnOk()
        {
            List<string> Texts = new List<string>();
            Form About = null;
            using (Form1 Form = FormRunner.Start())
            using (FormRunner.WatchDialogs(Form, Dialog =>
            {
                // No PumpUntil follows the menu click, so this handler can run only from a message
                // loop active inside that click.
                About = Dialog;
                Texts.AddRange(Dialog.Controls.Find("FlwPnlAbout", true).Single().Controls.OfType<Label>().Select(L => L.Text));
                ((Button)Dialog.Controls.Find("BtnOk", true).Single()).PerformClick();
            }))
            {
                ((ToolStripMenuItem)Form.MainMenuStrip.Items["MnStrpHelp"]).DropDownItems["MnStrpHelpAbout"].PerformClick();
            }
            Assert.Equal(new[] { "Airmove 2 Firmware Loader", "Version 1.2.4", "RD-department (GPL)", "Delta", "Airmove 2 Firmware loader. Firmware version 1108995024." }, Texts);
            // Clicking OK set the dialog's DialogResult, which is still readable after it closed.
            Assert.Equal(DialogResult.OK, About.DialogResult);
        }
    }
}
