/*
 * Runs a Windows Forms firmware loader that talks to one USB HID device and steps it through
 * connect, device-info query, erase, program and CRC verify. A 5 ms UI timer drives SystemHandler,
 * which advances a top-level tSystemStates machine and, while in FIRMWARELOAD, a nested tBTLStates
 * machine. Buttons only raise flags in Flag; device callbacks are marshalled onto the UI thread,
 * unstuffed and CRC-checked by BuildRxFrame, then turned by HandleResponse into flags and version
 * values for the next tick to act on. Properties raise change notifications and refresh the bound
 * labels and text boxes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using UsbHid;
using UsbHid.USB.Classes.Messaging;
using Timer = System.Windows.Forms.Timer;

namespace _11090306
{
    public class Form1 : Form , INotifyPropertyChanged
    {
        private IContainer components = null;

        /// <summary>
        /// Disposing the timer stops further SystemHandler ticks; the device is disposed only when
        /// a connection attempt has created one.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                TmrSystem.Dispose();
                if (Device != null)
                    Device.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed layout; the progress bar's Maximum of 4000 is the ceiling the
        /// TimeOut_Cntr setter steps toward, and the Reset button starts hidden.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.MnStrp = new System.Windows.Forms.MenuStrip();
            this.MnStrpHelp = new System.Windows.Forms.ToolStripMenuItem();
            this.MnStrpHelpAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.StatStrp = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.StatStrpAM2FLVersion = new System.Windows.Forms.ToolStripStatusLabel();
            this.BtnLoadFormware = new System.Windows.Forms.Button();
            this.TbPnlInfo = new System.Windows.Forms.TableLayoutPanel();
            this.edtBootloaderVersion = new System.Windows.Forms.TextBox();
            this.edtCurrentFirmwareVersion = new System.Windows.Forms.TextBox();
            this.LblCurrentFirmware = new System.Windows.Forms.Label();
            this.LblBootloaderVersion = new System.Windows.Forms.Label();
            this.GrpbxDeviceInfo = new System.Windows.Forms.GroupBox();
            this.GrpbxNewFirmwareInfo = new System.Windows.Forms.GroupBox();
            this.tbPnlNewFirmware = new System.Windows.Forms.TableLayoutPanel();
            this.LblVersion = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.edtVersion = new System.Windows.Forms.TextBox();
            this.edtReleaseDate = new System.Windows.Forms.TextBox();
            this.BtnConnectToAirmove = new System.Windows.Forms.Button();
            this.tbPnlAirmove = new System.Windows.Forms.TableLayoutPanel();
            this.tbPnlButtons = new System.Windows.Forms.TableLayoutPanel();
            this.BtnReset = new System.Windows.Forms.Button();
            this.GrpbxStatus = new System.Windows.Forms.GroupBox();
            this.tbPnlStatus = new System.Windows.Forms.TableLayoutPanel();
            this.PrgBarBootload = new System.Windows.Forms.ProgressBar();
            this.LblMessage = new System.Windows.Forms.Label();
            this.LblCurrentMessage = new System.Windows.Forms.Label();
            this.LblFase = new System.Windows.Forms.Label();
            this.LblBootloadState = new System.Windows.Forms.Label();
            this.MnStrp.SuspendLayout();
            this.StatStrp.SuspendLayout();
            this.TbPnlInfo.SuspendLayout();
            this.GrpbxDeviceInfo.SuspendLayout();
            this.GrpbxNewFirmwareInfo.SuspendLayout();
            this.tbPnlNewFirmware.SuspendLayout();
            this.tbPnlAirmove.SuspendLayout();
            this.tbPnlButtons.SuspendLayout();
            this.GrpbxStatus.SuspendLayout();
            this.tbPnlStatus.SuspendLayout();
            this.SuspendLayout();
            // 
            // MnStrp
            // 
            this.MnStrp.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.MnStrpHelp});
            this.MnStrp.Location = new System.Drawing.Point(0, 0);
            this.MnStrp.Name = "MnStrp";
            this.MnStrp.Size = new System.Drawing.Size(693, 28);
            this.MnStrp.TabIndex = 0;
            this.MnStrp.Text = "Help";
            // 
            // MnStrpHelp
            // 
            this.MnStrpHelp.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.MnStrpHelpAbout});
            this.MnStrpHelp.Name = "MnStrpHelp";
            this.MnStrpHelp.Size = new System.Drawing.Size(53, 24);
            this.MnStrpHelp.Text = "Help";
            // 
            // MnStrpHelpAbout
            // 
            this.MnStrpHelpAbout.Name = "MnStrpHelpAbout";
            this.MnStrpHelpAbout.Size = new System.Drawing.Size(119, 24);
            this.MnStrpHelpAbout.Text = "About";
            this.MnStrpHelpAbout.Click += new System.EventHandler(this.MnStrpHelpAbout_Click);
            // 
            // StatStrp
            // 
            this.StatStrp.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1,
            this.StatStrpAM2FLVersion});
            this.StatStrp.Location = new System.Drawing.Point(0, 329);
            this.StatStrp.Name = "StatStrp";
            this.StatStrp.Size = new System.Drawing.Size(693, 25);
            this.StatStrp.TabIndex = 1;
            this.StatStrp.Text = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(527, 20);
            this.toolStripStatusLabel1.Spring = true;
            this.toolStripStatusLabel1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // StatStrpAM2FLVersion
            // 
            this.StatStrpAM2FLVersion.Name = "StatStrpAM2FLVersion";
            this.StatStrpAM2FLVersion.Size = new System.Drawing.Size(151, 20);
            this.StatStrpAM2FLVersion.Text = "toolStripStatusLabel2";
            // 
            // BtnLoadFormware
            // 
            this.BtnLoadFormware.BackColor = System.Drawing.SystemColors.ControlDark;
            this.BtnLoadFormware.Dock = System.Windows.Forms.DockStyle.Fill;
            this.BtnLoadFormware.Location = new System.Drawing.Point(140, 3);
            this.BtnLoadFormware.Name = "BtnLoadFormware";
            this.BtnLoadFormware.Size = new System.Drawing.Size(131, 48);
            this.BtnLoadFormware.TabIndex = 67;
            this.BtnLoadFormware.Text = "Load Firmware";
            this.BtnLoadFormware.UseVisualStyleBackColor = false;
            this.BtnLoadFormware.Click += new System.EventHandler(this.BtnLoadFormware_Click);
            // 
            // TbPnlInfo
            // 
            this.TbPnlInfo.ColumnCount = 2;
            this.TbPnlInfo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.TbPnlInfo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.TbPnlInfo.Controls.Add(this.edtBootloaderVersion, 1, 1);
            this.TbPnlInfo.Controls.Add(this.edtCurrentFirmwareVersion, 1, 0);
            this.TbPnlInfo.Controls.Add(this.LblCurrentFirmware, 0, 0);
            this.TbPnlInfo.Controls.Add(this.LblBootloaderVersion, 0, 1);
            this.TbPnlInfo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.TbPnlInfo.Location = new System.Drawing.Point(3, 22);
            this.TbPnlInfo.Name = "TbPnlInfo";
            this.TbPnlInfo.RowCount = 2;
            this.TbPnlInfo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.TbPnlInfo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.TbPnlInfo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.TbPnlInfo.Size = new System.Drawing.Size(334, 59);
            this.TbPnlInfo.TabIndex = 3;
            // 
            // edtBootloaderVersion
            // 
            this.edtBootloaderVersion.BackColor = System.Drawing.SystemColors.Window;
            this.edtBootloaderVersion.Dock = System.Windows.Forms.DockStyle.Fill;
            this.edtBootloaderVersion.Location = new System.Drawing.Point(170, 32);
            this.edtBootloaderVersion.Name = "edtBootloaderVersion";
            this.edtBootloaderVersion.ReadOnly = true;
            this.edtBootloaderVersion.Size = new System.Drawing.Size(161, 26);
            this.edtBootloaderVersion.TabIndex = 63;
            // 
            // edtCurrentFirmwareVersion
            // 
            this.edtCurrentFirmwareVersion.BackColor = System.Drawing.SystemColors.Window;
            this.edtCurrentFirmwareVersion.Dock = System.Windows.Forms.DockStyle.Fill;
            this.edtCurrentFirmwareVersion.Location = new System.Drawing.Point(170, 3);
            this.edtCurrentFirmwareVersion.Name = "edtCurrentFirmwareVersion";
            this.edtCurrentFirmwareVersion.ReadOnly = true;
            this.edtCurrentFirmwareVersion.Size = new System.Drawing.Size(161, 26);
            this.edtCurrentFirmwareVersion.TabIndex = 61;
            // 
            // LblCurrentFirmware
            // 
            this.LblCurrentFirmware.AutoSize = true;
            this.LblCurrentFirmware.Location = new System.Drawing.Point(3, 0);
            this.LblCurrentFirmware.Name = "LblCurrentFirmware";
            this.LblCurrentFirmware.Size = new System.Drawing.Size(161, 19);
            this.LblCurrentFirmware.TabIndex = 60;
            this.LblCurrentFirmware.Text = "Current firmware version";
            // 
            // LblBootloaderVersion
            // 
            this.LblBootloaderVersion.AutoSize = true;
            this.LblBootloaderVersion.Location = new System.Drawing.Point(3, 29);
            this.LblBootloaderVersion.Name = "LblBootloaderVersion";
            this.LblBootloaderVersion.Size = new System.Drawing.Size(124, 19);
            this.LblBootloaderVersion.TabIndex = 62;
            this.LblBootloaderVersion.Text = "Bootloader version";
            // 
            // GrpbxDeviceInfo
            // 
            this.GrpbxDeviceInfo.Controls.Add(this.TbPnlInfo);
            this.GrpbxDeviceInfo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.GrpbxDeviceInfo.Location = new System.Drawing.Point(3, 3);
            this.GrpbxDeviceInfo.Name = "GrpbxDeviceInfo";
            this.tbPnlAirmove.SetRowSpan(this.GrpbxDeviceInfo, 3);
            this.GrpbxDeviceInfo.Size = new System.Drawing.Size(340, 84);
            this.GrpbxDeviceInfo.TabIndex = 1;
            this.GrpbxDeviceInfo.TabStop = false;
            this.GrpbxDeviceInfo.Text = "Device Information";
            // 
            // GrpbxNewFirmwareInfo
            // 
            this.GrpbxNewFirmwareInfo.Controls.Add(this.tbPnlNewFirmware);
            this.GrpbxNewFirmwareInfo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.GrpbxNewFirmwareInfo.Location = new System.Drawing.Point(349, 3);
            this.GrpbxNewFirmwareInfo.Name = "GrpbxNewFirmwareInfo";
            this.tbPnlAirmove.SetRowSpan(this.GrpbxNewFirmwareInfo, 3);
            this.GrpbxNewFirmwareInfo.Size = new System.Drawing.Size(341, 84);
            this.GrpbxNewFirmwareInfo.TabIndex = 68;
            this.GrpbxNewFirmwareInfo.TabStop = false;
            this.GrpbxNewFirmwareInfo.Text = "New Firmware Information";
            // 
            // tbPnlNewFirmware
            // 
            this.tbPnlNewFirmware.ColumnCount = 2;
            this.tbPnlNewFirmware.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tbPnlNewFirmware.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tbPnlNewFirmware.Controls.Add(this.LblVersion, 0, 0);
            this.tbPnlNewFirmware.Controls.Add(this.label1, 0, 1);
            this.tbPnlNewFirmware.Controls.Add(this.edtVersion, 1, 0);
            this.tbPnlNewFirmware.Controls.Add(this.edtReleaseDate, 1, 1);
            this.tbPnlNewFirmware.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tbPnlNewFirmware.Location = new System.Drawing.Point(3, 22);
            this.tbPnlNewFirmware.Name = "tbPnlNewFirmware";
            this.tbPnlNewFirmware.RowCount = 2;
            this.tbPnlNewFirmware.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tbPnlNewFirmware.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tbPnlNewFirmware.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tbPnlNewFirmware.Size = new System.Drawing.Size(335, 59);
            this.tbPnlNewFirmware.TabIndex = 0;
            // 
            // LblVersion
            // 
            this.LblVersion.AutoSize = true;
            this.LblVersion.Location = new System.Drawing.Point(3, 0);
            this.LblVersion.Name = "LblVersion";
            this.LblVersion.Size = new System.Drawing.Size(54, 19);
            this.LblVersion.TabIndex = 0;
            this.LblVersion.Text = "Version";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(3, 29);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(85, 19);
            this.label1.TabIndex = 1;
            this.label1.Text = "Release date";
            // 
            // edtVersion
            // 
            this.edtVersion.BackColor = System.Drawing.SystemColors.Window;
            this.edtVersion.Dock = System.Windows.Forms.DockStyle.Fill;
            this.edtVersion.Location = new System.Drawing.Point(170, 3);
            this.edtVersion.Name = "edtVersion";
            this.edtVersion.ReadOnly = true;
            this.edtVersion.Size = new System.Drawing.Size(162, 26);
            this.edtVersion.TabIndex = 2;
            // 
            // edtReleaseDate
            // 
            this.edtReleaseDate.BackColor = System.Drawing.SystemColors.Window;
            this.edtReleaseDate.Dock = System.Windows.Forms.DockStyle.Fill;
            this.edtReleaseDate.Location = new System.Drawing.Point(170, 32);
            this.edtReleaseDate.Name = "edtReleaseDate";
            this.edtReleaseDate.ReadOnly = true;
            this.edtReleaseDate.Size = new System.Drawing.Size(162, 26);
            this.edtReleaseDate.TabIndex = 3;
            // 
            // BtnConnectToAirmove
            // 
            this.BtnConnectToAirmove.BackColor = System.Drawing.Color.LightYellow;
            this.BtnConnectToAirmove.Dock = System.Windows.Forms.DockStyle.Fill;
            this.BtnConnectToAirmove.Location = new System.Drawing.Point(3, 3);
            this.BtnConnectToAirmove.Name = "BtnConnectToAirmove";
            this.BtnConnectToAirmove.Size = new System.Drawing.Size(131, 48);
            this.BtnConnectToAirmove.TabIndex = 4;
            this.BtnConnectToAirmove.Text = "Connect to Airmove 2";
            this.BtnConnectToAirmove.UseVisualStyleBackColor = false;
            this.BtnConnectToAirmove.Click += new System.EventHandler(this.BtnConnectToAirmove_Click);
            // 
            // tbPnlAirmove
            // 
            this.tbPnlAirmove.ColumnCount = 2;
            this.tbPnlAirmove.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tbPnlAirmove.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tbPnlAirmove.Controls.Add(this.tbPnlButtons, 0, 2);
            this.tbPnlAirmove.Controls.Add(this.GrpbxNewFirmwareInfo, 1, 0);
            this.tbPnlAirmove.Controls.Add(this.GrpbxDeviceInfo, 0, 0);
            this.tbPnlAirmove.Controls.Add(this.GrpbxStatus, 0, 3);
            this.tbPnlAirmove.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tbPnlAirmove.Location = new System.Drawing.Point(0, 28);
            this.tbPnlAirmove.Name = "tbPnlAirmove";
            this.tbPnlAirmove.RowCount = 10;
            this.tbPnlAirmove.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 10F));
            this.tbPnlAirmove.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 10F));
            this.tbPnlAirmove.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 10F));
            this.tbPnlAirmove.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 10F));
            this.tbPnlAirmove.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 10F));
            this.tbPnlAirmove.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 10F));
            this.tbPnlAirmove.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 10F));
            this.tbPnlAirmove.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 10F));
            this.tbPnlAirmove.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 10F));
            this.tbPnlAirmove.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 10F));
            this.tbPnlAirmove.Size = new System.Drawing.Size(693, 301);
            this.tbPnlAirmove.TabIndex = 69;
            // 
            // tbPnlButtons
            // 
            this.tbPnlButtons.ColumnCount = 5;
            this.tbPnlAirmove.SetColumnSpan(this.tbPnlButtons, 2);
            this.tbPnlButtons.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.tbPnlButtons.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.tbPnlButtons.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.tbPnlButtons.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.tbPnlButtons.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.tbPnlButtons.Controls.Add(this.BtnConnectToAirmove, 0, 0);
            this.tbPnlButtons.Controls.Add(this.BtnLoadFormware, 1, 0);
            this.tbPnlButtons.Controls.Add(this.BtnReset, 2, 0);
            this.tbPnlButtons.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tbPnlButtons.Location = new System.Drawing.Point(3, 93);
            this.tbPnlButtons.Name = "tbPnlButtons";
            this.tbPnlButtons.RowCount = 1;
            this.tbPnlAirmove.SetRowSpan(this.tbPnlButtons, 2);
            this.tbPnlButtons.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tbPnlButtons.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 54F));
            this.tbPnlButtons.Size = new System.Drawing.Size(687, 54);
            this.tbPnlButtons.TabIndex = 70;
            // 
            // BtnReset
            // 
            this.BtnReset.BackColor = System.Drawing.SystemColors.ControlLight;
            this.BtnReset.Dock = System.Windows.Forms.DockStyle.Fill;
            this.BtnReset.Location = new System.Drawing.Point(277, 3);
            this.BtnReset.Name = "BtnReset";
            this.BtnReset.Size = new System.Drawing.Size(131, 48);
            this.BtnReset.TabIndex = 68;
            this.BtnReset.Text = "Reset";
            this.BtnReset.UseVisualStyleBackColor = false;
            this.BtnReset.Visible = false;
            this.BtnReset.Click += new System.EventHandler(this.BtnReset_Click);
            // 
            // GrpbxStatus
            // 
            this.tbPnlAirmove.SetColumnSpan(this.GrpbxStatus, 2);
            this.GrpbxStatus.Controls.Add(this.tbPnlStatus);
            this.GrpbxStatus.Dock = System.Windows.Forms.DockStyle.Fill;
            this.GrpbxStatus.Location = new System.Drawing.Point(3, 153);
            this.GrpbxStatus.Name = "GrpbxStatus";
            this.tbPnlAirmove.SetRowSpan(this.GrpbxStatus, 5);
            this.GrpbxStatus.Size = new System.Drawing.Size(687, 145);
            this.GrpbxStatus.TabIndex = 71;
            this.GrpbxStatus.TabStop = false;
            this.GrpbxStatus.Text = "Status";
            // 
            // tbPnlStatus
            // 
            this.tbPnlStatus.ColumnCount = 2;
            this.tbPnlStatus.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.tbPnlStatus.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 80F));
            this.tbPnlStatus.Controls.Add(this.PrgBarBootload, 0, 0);
            this.tbPnlStatus.Controls.Add(this.LblMessage, 0, 1);
            this.tbPnlStatus.Controls.Add(this.LblCurrentMessage, 1, 1);
            this.tbPnlStatus.Controls.Add(this.LblFase, 0, 2);
            this.tbPnlStatus.Controls.Add(this.LblBootloadState, 1, 2);
            this.tbPnlStatus.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tbPnlStatus.Location = new System.Drawing.Point(3, 22);
            this.tbPnlStatus.Name = "tbPnlStatus";
            this.tbPnlStatus.RowCount = 5;
            this.tbPnlStatus.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.tbPnlStatus.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.tbPnlStatus.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.tbPnlStatus.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.tbPnlStatus.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 20F));
            this.tbPnlStatus.Size = new System.Drawing.Size(681, 120);
            this.tbPnlStatus.TabIndex = 71;
            // 
            // PrgBarBootload
            // 
            this.tbPnlStatus.SetColumnSpan(this.PrgBarBootload, 2);
            this.PrgBarBootload.Dock = System.Windows.Forms.DockStyle.Fill;
            this.PrgBarBootload.Location = new System.Drawing.Point(3, 3);
            this.PrgBarBootload.Maximum = 4000;
            this.PrgBarBootload.Name = "PrgBarBootload";
            this.PrgBarBootload.Size = new System.Drawing.Size(675, 18);
            this.PrgBarBootload.TabIndex = 70;
            // 
            // LblMessage
            // 
            this.LblMessage.AutoSize = true;
            this.LblMessage.Font = new System.Drawing.Font("Segoe UI", 10.2F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LblMessage.Location = new System.Drawing.Point(3, 24);
            this.LblMessage.Name = "LblMessage";
            this.LblMessage.Size = new System.Drawing.Size(76, 23);
            this.LblMessage.TabIndex = 71;
            this.LblMessage.Text = "Message";
            // 
            // LblCurrentMessage
            // 
            this.LblCurrentMessage.AutoSize = true;
            this.LblCurrentMessage.Font = new System.Drawing.Font("Segoe UI", 10.2F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LblCurrentMessage.Location = new System.Drawing.Point(139, 24);
            this.LblCurrentMessage.Name = "LblCurrentMessage";
            this.LblCurrentMessage.Size = new System.Drawing.Size(55, 23);
            this.LblCurrentMessage.TabIndex = 72;
            this.LblCurrentMessage.Text = "label2";
            // 
            // LblFase
            // 
            this.LblFase.AutoSize = true;
            this.LblFase.Font = new System.Drawing.Font("Segoe UI", 10.2F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LblFase.Location = new System.Drawing.Point(3, 48);
            this.LblFase.Name = "LblFase";
            this.LblFase.Size = new System.Drawing.Size(48, 23);
            this.LblFase.TabIndex = 73;
            this.LblFase.Text = "State";
            // 
            // LblBootloadState
            // 
            this.LblBootloadState.AutoSize = true;
            this.LblBootloadState.Font = new System.Drawing.Font("Segoe UI", 10.2F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LblBootloadState.Location = new System.Drawing.Point(139, 48);
            this.LblBootloadState.Name = "LblBootloadState";
            this.LblBootloadState.Size = new System.Drawing.Size(55, 23);
            this.LblBootloadState.TabIndex = 74;
            this.LblBootloadState.Text = "label2";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 19F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(693, 354);
            this.Controls.Add(this.tbPnlAirmove);
            this.Controls.Add(this.StatStrp);
            this.Controls.Add(this.MnStrp);
            this.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.MnStrp;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.Text = "Airmove 2 Firmware Loader";
            this.MnStrp.ResumeLayout(false);
            this.MnStrp.PerformLayout();
            this.StatStrp.ResumeLayout(false);
            this.StatStrp.PerformLayout();
            this.TbPnlInfo.ResumeLayout(false);
            this.TbPnlInfo.PerformLayout();
            this.GrpbxDeviceInfo.ResumeLayout(false);
            this.GrpbxNewFirmwareInfo.ResumeLayout(false);
            this.tbPnlNewFirmware.ResumeLayout(false);
            this.tbPnlNewFirmware.PerformLayout();
            this.tbPnlAirmove.ResumeLayout(false);
            this.tbPnlButtons.ResumeLayout(false);
            this.GrpbxStatus.ResumeLayout(false);
            this.tbPnlStatus.ResumeLayout(false);
            this.tbPnlStatus.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #region Algemeen

        /// <summary>
        /// Integer version of the bundled firmware, shown as NewFirmwareVersion, embedded in the
        /// state messages and compared against the version reported by the device.
        /// </summary>
        private const int AIRMOVE_SOFTWARE_VERSION = 1108995024;
        #endregion

        #region Class variable
        /// <summary>
        /// Request and event flags set by the button handlers and HandleResponse and consumed by
        /// SystemHandler; ResetLoader replaces the whole instance to clear every flag at once.
        /// </summary>
        public class tFlags
        {
            public bool Connect;
            public bool InitialHexFiles;
            public bool GetHexFiles;
            public bool HexFilesListed;
            public bool SendBootloadMessage;
            public bool StartBootload;
            public bool Response_Bootload_Received;
            public bool ResetApplication;
            public bool BTL_Version_Received;
            public bool CRC_Received;

            public tFlags()
            {
                Connect = false;
                InitialHexFiles = false;
                GetHexFiles = false;
                HexFilesListed = false;
                SendBootloadMessage = false;
                StartBootload = false;
                Response_Bootload_Received = false;
                ResetApplication = false;
                BTL_Version_Received = false;
                CRC_Received = false;
            }
        }
        /// <summary>
        /// Per-run bootload results set by HandleResponse; the INIT step creates a fresh instance
        /// so a retry never sees flags left over from the failed attempt.
        /// </summary>
        public class tBootloadFlags
        {
            public bool FlashErased;
            public bool ProgramCompleted;
            public bool NextProgramChunk;
            public bool Error;
            public bool CRC_Correct;

            public tBootloadFlags()
            {
                FlashErased = false;
                ProgramCompleted = false;
                NextProgramChunk = false;
                Error = false;
                CRC_Correct = false;
            }
        }

        const string AUTHOR = "RD-department (GPL)";
        const string DESCRIPTION = "Airmove 2 Firmware loader. Firmware version ";
        readonly DateTime AIRMOVE_SOFTWARE_RELEASE_DATE = new DateTime(2017, 9, 13);
        readonly System.Version VERSION = new System.Version(1, 2, 4);

        /// <summary>
        /// USB vendor and product IDs passed to UsbHidDevice to open the target device.
        /// </summary>
        public const ushort VENDOR_ID = 0x2D4E;
        public const ushort AIRMOVE_2_MAIN = 0x0101;

        /// <summary>
        /// Tick counts for the 5 ms system timer, so 200 ticks × 5 ms = 1 s and 2000 ticks × 5 ms =
        /// 10 s nominal.
        /// </summary>
        public const ushort SEC_1COUNTER = 200;
        public const ushort SEC_2COUNTER = 400;
        public const ushort SEC_5COUNTER = 1000;
        public const ushort SEC_10COUNTER = 2000;

        /// <summary>
        /// Indexed by the ordinal of tSystemStates in the SystemState setter, so its nine entries
        /// must stay in the same order as the nine states.
        /// </summary>
        public readonly string[] STATEMESSAGES =
        {
            "First try connect to machine.",
            "Connecting...",
            "Turn machine off.",
            "Turn machine on again to enter loadmode.",
            "Get Device info...",
            "Ready to load " + AIRMOVE_SOFTWARE_VERSION + ".",
            "Loading " + AIRMOVE_SOFTWARE_VERSION + "... Please do not disconnect machine.",
            AIRMOVE_SOFTWARE_VERSION + " loaded. Close Airmove 2 Firmware Loader.",
            "Error occured. Please reset machine and restart Firmware Loader."
        };
        /// <summary>
        /// Indexed by the ordinal of tBTLStates in the BootloadState setter; the seven entries line
        /// up with the seven bootload states.
        /// </summary>
        public readonly string[] BOOTLOADMESSAGES =
        {
            "-",
            "Erasing previous firmware",
            "Programming new firmware",
            "Verifying new firmware",
            "Ready",
            "Restart loading",
            ""
        };

        /// <summary>
        /// The SystemState setter compares these values with &lt; to enable buttons, so reordering
        /// the members changes which states allow connecting and loading.
        /// </summary>
        public enum tSystemStates
        {
            IDLE,
            CONNECT,
            REQUEST_NEWFIRMWARE,
            WAIT_MACHINE_TURNON,
            GET_DEVICE_INFO,
            READY_FORFIRMWARE,
            FIRMWARELOAD,
            RESET_APP,
            FIRMWARELOAD_ERROR
        }

        /// <summary>
        /// Step counter inside the current tBTLStates phase; 0 sends the request and 1 waits for
        /// its answer.
        /// </summary>
        ushort SubState = 0;
        /// <summary>
        /// Step counter inside CONNECT and GET_DEVICE_INFO; it must be 0 on entry, which is why
        /// every transition into those states resets it first.
        /// </summary>
        ushort SubSystemState = 0;
        /// <summary>
        /// Set by BuildRxFrame when a frame's CRC matches and cleared by DeviceDataReceived before
        /// the frame is handled.
        /// </summary>
        bool RxFrameValid = false;
        /// <summary>
        /// CRC computed by SendCRCMessage and kept so HandleResponse can compare it with the CRC
        /// the device returns.
        /// </summary>
        ushort Calc_crc = 0;
        tFlags Flag = new tFlags();

        bool _Connection = false;

        uint _CurrentFirmwareVersion = 0;
        uint _BootLoaderVersion = 0;
        uint _NewFirmwareVersion;

        DateTime _ReleaseDate;

        string _StateMessage;
        string _BootloadMessage;

        /// <summary>
        /// Timeout in timer ticks for the current bootload step; writes go through TimeOut_Cntr so
        /// they also move the progress bar.
        /// </summary>
        int _TimeOut_Cntr = 0;

        bool _ViewProgress = false;

        #endregion
        #region Internal Device
        /// <summary>
        /// Windows Forms timer, so SystemHandler runs on the UI thread alongside the marshalled
        /// device callbacks and shared fields need no locking.
        /// </summary>
        private Timer TmrSystem;
        /// <summary>
        /// Created in the CONNECT state and set back to null after a failed connect or in
        /// ResetLoader; null while idle.
        /// </summary>
        private UsbHidDevice Device;
        public enum tBTLStates
        {
            INIT,
            ERASE,
            PROGRAM,
            VERIFY,
            READY,
            RETRY,
            ERROR
        }
        #endregion


        private MenuStrip MnStrp;
        private StatusStrip StatStrp;
        private HexManager HexMan;

        private ToolStripMenuItem MnStrpHelp;
        private ToolStripMenuItem MnStrpHelpAbout;
        /// <summary>
        /// Remaining ticks of the connect window started in CONNECT; decremented once per tick at
        /// the end of SystemHandler.
        /// </summary>
        private ushort ConnectCntr = 0;
        private Button BtnLoadFormware;
        /// <summary>
        /// Holds the last message built for sending; the Connection setter resends whatever it
        /// holds when the device reconnects.
        /// </summary>
        private IMesage USBHIDMessage;
        private TableLayoutPanel TbPnlInfo;
        private TextBox edtBootloaderVersion;
        private TextBox edtCurrentFirmwareVersion;
        private Label LblCurrentFirmware;
        private Label LblBootloaderVersion;
        private GroupBox GrpbxDeviceInfo;
        private TableLayoutPanel tbPnlNewFirmware;
        private Label LblVersion;
        private Label label1;
        private TextBox edtVersion;
        private TextBox edtReleaseDate;
        private Button BtnConnectToAirmove;
        private GroupBox GrpbxNewFirmwareInfo;
        private TableLayoutPanel tbPnlAirmove;
        private TableLayoutPanel tbPnlButtons;
        private GroupBox GrpbxStatus;
        private ProgressBar PrgBarBootload;
        private TableLayoutPanel tbPnlStatus;
        private Label LblMessage;
        private Label LblCurrentMessage;

        private AboutForm.FormAbout FrmAbout;
        private Button BtnReset;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private Label LblFase;
        private Label LblBootloadState;
        private ToolStripStatusLabel StatStrpAM2FLVersion;
        /// <summary>
        /// Once set, it stays true, so only the first failed run per session is restarted from
        /// INIT; later failures go straight to ERROR.
        /// </summary>
        private bool RetryBootload = false;
        private tSystemStates PreviousState;
        private BindingSource Bnd_Form;

        /// <summary>
        /// Null until the first bootload INIT step creates it.
        /// </summary>
        tBootloadFlags BootloadFlag;
        #region Default Procedures
        /// <summary>
        /// InitializeComponent must run first because the state setters touch controls, and
        /// InitBinding precedes InitSystem so the initial values set there reach the bound
        /// controls.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            InitBinding();
            InitSystem();
        }   //Form1

        /// <summary>
        /// Set from the device's connect and disconnect callbacks; it recolours the connect button
        /// and notifies bindings.
        /// </summary>
        public bool Connection
        {
            get { return _Connection; }
            set
            {
                _Connection = value;
                if (_Connection)
                {
                    // On reconnect, the stored message is sent twice; after a power cycle in
                    // WAIT_MACHINE_TURNON this is still the 0x6F request from CONNECT, whose 0xEF
                    // reply moves the flow on to GET_DEVICE_INFO.
                    if(USBHIDMessage!=null && Device!=null)
                    {
                        Device.SendMessage(USBHIDMessage);
                        Device.SendMessage(USBHIDMessage);
                    }

                    BtnConnectToAirmove.BackColor = Color.Yellow;
                }
                else
                {
                    BtnConnectToAirmove.BackColor = Color.LightYellow;
                }

                OnPropertyChanged("Connection_Changed");
            }
        }
        public uint CurrentFirmwareVersion
        {
            get
            { return _CurrentFirmwareVersion; }
            set
            {
                _CurrentFirmwareVersion = value;
                OnPropertyChanged("CurrentFirmwareVersion_Changed");
            }
        }
        public uint BootLoaderVersion { get { return _BootLoaderVersion; } set { _BootLoaderVersion = value; OnPropertyChanged("BootLoaderVersion_Changed"); } }
        public uint NewFirmwareVersion { get { return _NewFirmwareVersion; } set { _NewFirmwareVersion = value; OnPropertyChanged("NewFirmwareVersion_Changed"); } }
        public DateTime ReleaseDate { get { return _ReleaseDate; } set { _ReleaseDate = value; OnPropertyChanged("ReleaseDate_Changed"); } }
        /// <summary>
        /// Both the step timeouts and the per-tick decrement in SystemHandler assign through this
        /// setter, so every tick with a positive count also advances the progress bar.
        /// </summary>
        public int TimeOut_Cntr
        {
            get { return _TimeOut_Cntr; }
            set
            {
                _TimeOut_Cntr = value;
                if (TimeOut_Cntr > 0)
                {
                    // Steps are 3 while programming and 1 otherwise, and stop once Value reaches
                    // Maximum − 3 (3997), so Value tops out at 3999 and never passes 4000; any
                    // assignment of 0, including a countdown reaching 0, clears the bar.
                    if (PrgBarBootload.Value < (PrgBarBootload.Maximum - 3))
                    {
                        if (BootloadState == tBTLStates.PROGRAM)
                            PrgBarBootload.Value += 3;
                        else
                            PrgBarBootload.Value += 1;
                    }
                }
                else
                    PrgBarBootload.Value = 0;
            }
        }

        public bool ViewProgress
        {
            get
            {
                return _ViewProgress;
            }

            set
            {
                _ViewProgress = value;
                OnPropertyChanged("ViewProgress_Changed");
            }
        }

        public string StateMessage
        {
            get
            {
                return _StateMessage;
            }

            set
            {
                _StateMessage = value;
                OnPropertyChanged("StateMessage_Changed");
            }
        }

        public string BootloadMessage
        {
            get
            {
                return _BootloadMessage;
            }

            set
            {
                _BootloadMessage = value;
                OnPropertyChanged("BootloadMessage_Changed");
            }
        }

        public tSystemStates SystemState
        {
            get
            {
                return _SystemState;
            }

            set
            {
                _SystemState = value;
                PreviousState = _SystemState;

                // The connect button is usable only in IDLE or CONNECT while not connected; the
                // load button only in READY_FORFIRMWARE.
                BtnConnectToAirmove.Enabled = (_SystemState < tSystemStates.REQUEST_NEWFIRMWARE) && !Connection;
                BtnLoadFormware.Enabled = (_SystemState == tSystemStates.READY_FORFIRMWARE);
                BtnLoadFormware.BackColor = (_SystemState < tSystemStates.READY_FORFIRMWARE) ? SystemColors.ControlDark : SystemColors.ControlLight;
                BtnReset.Enabled = (_SystemState == tSystemStates.RESET_APP);

                // Selects the user prompt by state ordinal, e.g. WAIT_MACHINE_TURNON (3) shows the
                // fourth entry.
                StateMessage = STATEMESSAGES[(int)_SystemState];

                OnPropertyChanged("SystemState_Changed");
            }
        }

        public tBTLStates BootloadState
        {
            get
            {
                return _BootloadState;
            }

            set
            {
                _BootloadState = value;
                // Same ordinal lookup as StateMessage, e.g. PROGRAM (2) selects "Programming new
                // firmware".
                BootloadMessage = BOOTLOADMESSAGES[(uint)_BootloadState];

                OnPropertyChanged("BootloadState_Changed");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the given name; ResetBindings then refreshes every bound
        /// control, whatever name was passed.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
            if (Bnd_Form != null)
                Bnd_Form.ResetBindings(false);  //Mono refreshes bound controls on PropertyChanged only while editing
        }

        /// <summary>
        /// Timer tick: advances the top-level state machine, then the bootload machine when the top
        /// level is in FIRMWARELOAD, then counts both counters down by one tick.
        /// </summary>
        void SystemHandler(object sender, EventArgs e)
        {
            switch (SystemState)
            {
                case tSystemStates.IDLE:
                    {
                        // Clears the versions read from the device so the text boxes are blank
                        // after a reset returns here.
                        if (CurrentFirmwareVersion != 0)
                            CurrentFirmwareVersion = 0;
                        if (BootLoaderVersion != 0)
                            BootLoaderVersion = 0;
                        // Flag.Connect comes from the connect button; SubSystemState is zeroed so
                        // CONNECT starts at opening the device.
                        if (Flag.Connect)
                        {
                            Flag.Connect = false;
                            SubSystemState = 0;
                            SystemState = tSystemStates.CONNECT;
                        }
                    }
                    break;
                case tSystemStates.CONNECT:
                    {
                        switch (SubSystemState)
                        {
                            // Opens the device and subscribes its callbacks, then gives it
                            // SEC_1COUNTER ticks (about 1 s) to report a connection.
                            case 0:
                                {
                                    Device = new UsbHidDevice(VENDOR_ID, AIRMOVE_2_MAIN);
                                    Device.OnConnected += DeviceOnConnected;
                                    Device.OnDisConnected += DeviceOnDisConnected;
                                    Device.DataReceived += DeviceDataReceived;
                                    Device.Connect();
                                    ConnectCntr = SEC_1COUNTER;
                                    SubSystemState++;
                                }
                                break;
                            case 1:
                                {
                                    if (Connection)
                                    {
                                        // Only the first three bytes of the constant go into the
                                        // payload, taken in host byte order (low byte first on
                                        // little-endian machines), followed by four zero bytes.
                                        byte[] b = BitConverter.GetBytes(0x006002EAu);
                                        USBHIDMessage = new PIC32_Message(0x6F, new byte[7] { b[0], b[1], b[2], 0, 0, 0, 0 }, 7);
                                        Device.SendMessage(USBHIDMessage);

                                        SubSystemState = 0;
                                        SystemState = tSystemStates.REQUEST_NEWFIRMWARE;
                                    }
                                    else
                                    {
                                        // When the connect window expires, the handlers are
                                        // detached before disposal so no late callback reaches the
                                        // form, and the state returns to IDLE.
                                        if (ConnectCntr == 0)
                                        {
                                            Device.OnConnected -= DeviceOnConnected;
                                            Device.OnDisConnected -= DeviceOnDisConnected;
                                            Device.DataReceived -= DeviceDataReceived;
                                            Device.Dispose();
                                            Device = null;
                                            SystemState = tSystemStates.IDLE;
                                        }
                                    }
                                }
                                break;
                        }
                    }   //tSystemStates.CONNECT
                    break;
                // Waits without a timeout for the 0xEF reply; the prompt for this state asks the
                // user to turn the machine off, so a disconnect moves on to prompting for
                // power-on.
                case tSystemStates.REQUEST_NEWFIRMWARE:
                    if (Flag.Response_Bootload_Received)
                    {
                        SystemState = tSystemStates.GET_DEVICE_INFO;
                    }   //things happened
                    else
                    {   //nothing happened after sending requestbootload
                        if (!Connection) //error; disconnect
                        {
                            SystemState = tSystemStates.WAIT_MACHINE_TURNON;
                        }
                    }   //did not succeed, user should turn off machine
                    break;
                // Leaves only when a 0xEF reply arrives, which follows the resend done by the
                // Connection setter on reconnect.
                case tSystemStates.WAIT_MACHINE_TURNON:
                    {
                        if (Flag.Response_Bootload_Received)
                        {
                            SystemState = tSystemStates.GET_DEVICE_INFO;
                        }
                    }   //machine started again, user should turn on machine
                    break;
                case tSystemStates.GET_DEVICE_INFO:
                    {
                        switch (SubSystemState)
                        {
                            // SubSystemState is still 0 here, because CONNECT zeroed it before
                            // leaving and the intervening states do not change it.
                            case 0: //get device info version and bootload version
                                {
                                    USBHIDMessage = new PIC32_Message(0x02, new byte[0], 0);
                                    Device.SendMessage(USBHIDMessage);
                                    SubSystemState++;
                                }
                                break;
                            case 1:
                                {
                                    if (Flag.BTL_Version_Received)
                                    {
                                        // The state is switched before the modal box appears,
                                        // since the box's message loop keeps the timer firing and
                                        // further ticks must see the new state.
                                        SystemState = tSystemStates.READY_FORFIRMWARE;

                                        // Only warns; loading stays allowed when the device
                                        // reports a higher version.
                                        if(CurrentFirmwareVersion>NewFirmwareVersion)
                                            MessageBox.Show("Firmware in Airmove 2 has a newer version.", "Firmware version", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    }
                                }
                                break;
                        }   //sub system state
                    }   //tSystemStates.GET_DEVICE_INFO
                    break;
                // Waits for the load button; a disconnect while waiting is treated as a load
                // error.
                case tSystemStates.READY_FORFIRMWARE:
                    {
                        if (Flag.StartBootload)
                        {
                            SystemState = tSystemStates.FIRMWARELOAD;
                        }
                        else
                        {   //check if device still connected
                            if (!Connection)
                                SystemState = tSystemStates.FIRMWARELOAD_ERROR;
                        }
                    }   //tSystemStates.READY_FORFIRMWARE
                    break;
                case tSystemStates.FIRMWARELOAD:
                    {
                        // READY is checked before the connection, so the device dropping off after
                        // a successful verify is not reported as a failure.
                        if (BootloadState == tBTLStates.READY)
                        {   //ready
                            BootloadState = tBTLStates.INIT;
                            SystemState = tSystemStates.RESET_APP;
                            MessageBox.Show("Loading complete, new firmware version: " + NewFirmwareVersion.ToString(), "Airmove 2", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        else if (!Connection)
                        {
                            // Zeroing the timeout also clears the progress bar through the
                            // TimeOut_Cntr setter.
                            TimeOut_Cntr = 0;
                            SystemState = tSystemStates.FIRMWARELOAD_ERROR;
                            MessageBox.Show("Connection error occured: Machine disconnected before completing new firmware. Please reboot machine before reconnect.", "Connection error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        else if (BootloadState == tBTLStates.ERROR)
                        {   //error
                            TimeOut_Cntr = 0;
                            SystemState = tSystemStates.FIRMWARELOAD_ERROR;
                            MessageBox.Show("Time out error occured: Firmwareloader failed. Please reboot machine and retry.", "Time out error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }   //tSystemStates.FIRMWARELOAD
                    break;
                // Both end states wait for the reset flag, then ResetLoader disposes the device
                // and clears the flags so the cycle can start again from IDLE.
                case tSystemStates.RESET_APP:
                case tSystemStates.FIRMWARELOAD_ERROR:
                    {
                        if (Flag.ResetApplication)
                        {
                            ResetLoader();

                            BootloadState = tBTLStates.INIT;
                            SystemState = tSystemStates.IDLE;
                        }
                    }
                    break;
            }   //SystemState

            // Runs on the same tick as the top-level switch, so a state that switched to
            // FIRMWARELOAD just now starts INIT immediately.
            if (SystemState == tSystemStates.FIRMWARELOAD)
            {
                switch (BootloadState)
                {
                    case tBTLStates.INIT:
                        SubState = 0;
                        BootloadFlag = new tBootloadFlags();
                        // Reloads the hex file on every run, so a retry sends the records again
                        // from the start.
                        HexMan.LoadHexFile();
                        PrgBarBootload.Value = 0;
                        BootloadState = tBTLStates.ERASE;
                        break;
                    case tBTLStates.ERASE:
                        {
                            switch (SubState)
                            {
                                case 0:
                                    {   //set max cntrs
                                        // Erasing gets SEC_10COUNTER ticks (about 10 s) before the
                                        // step counts as failed.
                                        TimeOut_Cntr = SEC_10COUNTER;

                                        //send first message
                                        USBHIDMessage = new PIC32_Message(0x11, new byte[0], 0);
                                        Device.SendMessage(USBHIDMessage);

                                        SubState++;
                                    }
                                    break;
                                case 1:
                                    {
                                        // FlashErased is set when a 0x91 reply arrives.
                                        if (BootloadFlag.FlashErased)
                                        {   //flash is erased
                                            BootloadState = tBTLStates.PROGRAM;
                                            SubState = 0;
                                        }
                                        else
                                        {   //check cntr for failure
                                            if (TimeOut_Cntr == 0)
                                                BootloadState = tBTLStates.RETRY;
                                        }
                                    }
                                    break;
                            }   //SubState
                        }   //tBTLStates.ERASE
                        break;
                    case tBTLStates.PROGRAM:
                        {
                            switch (SubState)
                            {
                                case 0:
                                    {
                                        // Sends only the first chunk; every later chunk is sent
                                        // from HandleResponse when a 0x92 acknowledgement arrives.
                                        SendProgramMessage();
                                        TimeOut_Cntr = SEC_2COUNTER;
                                        SubState++;
                                    }
                                    break;
                                // Each acknowledged chunk reloads the timeout to SEC_2COUNTER, so
                                // the 2 s limit applies per chunk rather than to the whole image.
                                case 1:
                                    {
                                        //if there are more data to send
                                        if (BootloadFlag.NextProgramChunk)
                                        {   //set max cntrs
                                            TimeOut_Cntr = SEC_2COUNTER;
                                            BootloadFlag.NextProgramChunk = false;
                                        }
                                        else
                                        {
                                            // ProgramCompleted is set when an acknowledgement
                                            // finds no records left; the timeout set here also
                                            // covers the verify step, which sets none of its own.
                                            if (BootloadFlag.ProgramCompleted)
                                            {   //set max cntrs
                                                TimeOut_Cntr = SEC_2COUNTER;
                                                BootloadState = tBTLStates.VERIFY;
                                                SubState = 0;
                                            }
                                            else
                                            {   //check cntr for failure
                                                if (TimeOut_Cntr == 0)
                                                    BootloadState = tBTLStates.RETRY;
                                            }
                                        }
                                    }
                                    break;
                            }   //SubState
                        }   //tBTLStates.PROGRAM
                        break;
                    case tBTLStates.VERIFY:
                        {
                            switch (SubState)
                            {
                                case 0:
                                    {
                                        // Computes the expected CRC over the loaded image and asks
                                        // the device for its own.
                                        SendCRCMessage();
                                        SubState++;
                                    }
                                    break;
                                case 1:
                                    {
                                        if (BootloadFlag.CRC_Correct)
                                        {   //set max cntrs
                                            TimeOut_Cntr = 0;
                                            BootloadState = tBTLStates.READY;

                                            // Sent once after a CRC match; the top-level machine
                                            // sees READY on the next tick and moves to RESET_APP.
                                            USBHIDMessage = new PIC32_Message(0x20, new byte[0], 0);
                                            Device.SendMessage(USBHIDMessage);
                                        }
                                        else
                                        {   //check cntr for failure
                                            // Error comes from a CRC mismatch in HandleResponse;
                                            // it is cleared here so it cannot trigger again after
                                            // the restart.
                                            if (BootloadFlag.Error)
                                            {
                                                BootloadFlag.Error = false;
                                                BootloadState = tBTLStates.RETRY;
                                            }
                                            if (TimeOut_Cntr == 0)
                                                BootloadState = tBTLStates.RETRY;
                                        }
                                    }
                                    break;
                            }   //SubState
                        }   //tBTLStates.VERIFY
                        break;
                    // A failed run is restarted once from INIT; after that the run ends in ERROR,
                    // which the top-level machine reports on the next tick.
                    case tBTLStates.RETRY:
                        if (RetryBootload == false)
                        {   //try one time
                            RetryBootload = true;
                            BootloadState = tBTLStates.INIT;
                        }
                        else
                        {
                            BootloadState = tBTLStates.ERROR;
                        }
                        break;
                    case tBTLStates.ERROR:  //reset the board
                        {
                            USBHIDMessage = new PIC32_Message(0x11, new byte[0], 0);
                            Device.SendMessage(USBHIDMessage);
                        }   //tBTLStates.ERROR
                        break;
                }   //BootloadState
            }   //system state in FIRMWARELOAD_STATENUMBER

            // Counters count down once per 5 ms tick and stop at 0, which the states read as
            // expiry.
            if (ConnectCntr > 0)
            {
                ConnectCntr--;
            }   //counter is active

            // Decrementing through the property moves the progress bar by one step per tick.
            if (TimeOut_Cntr > 0)
                TimeOut_Cntr--;

        }   //SystemHandler()
        /// <summary>
        /// Device callbacks only set Connection; SystemHandler notices the change on its next tick.
        /// </summary>
        private void DeviceOnDisConnected()
        {
            ThreadSafe(() => Connection = false);
        }

        private void DeviceOnConnected()
        {
            ThreadSafe(() => Connection = true);
        }
        /// <summary>
        /// Unstuffs the received bytes and dispatches the frame only when its CRC checked out; both
        /// steps run on the UI thread so they share fields with SystemHandler without races.
        /// </summary>
        private void DeviceDataReceived(byte[] Buff)
        {
            ThreadSafe(() =>
            {
                byte[] Work = BuildRxFrame(Buff, Buff.Length);
                if (RxFrameValid)
                {
                    RxFrameValid = false;
                    HandleResponse(Work);
                }
                else
                {
                    HandleNoResponse();
                }
            });
        }   //DeviceDataReceived()

        /// <summary>
        /// Invoke blocks the calling thread until the delegate has run on the UI thread.
        /// </summary>
        private void ThreadSafe(MethodInvoker method)
        {
            if (InvokeRequired) Invoke(method);
            else method();
        }
        #endregion
        #region Buttons
        /// <summary>
        /// Button handlers only raise flags; SystemHandler acts on them on its next tick.
        /// </summary>
        private void BtnConnectToAirmove_Click(object sender, EventArgs e)
        {           
            Flag.Connect = true;
        }   //BtnConnectToAirmove_Click()
        private void BtnLoadFormware_Click(object sender, EventArgs e)
        {
            Flag.StartBootload = true;
        }

        private void BtnReset_Click(object sender, EventArgs e)
        {
            Flag.ResetApplication = true;
        }   //BtnReset_Click()

        /// <summary>
        /// Builds a new About dialog for each click and disposes it after the modal dialog closes.
        /// </summary>
        private void MnStrpHelpAbout_Click(object sender, EventArgs e)
        {
            FrmAbout = new AboutForm.FormAbout(Text, VERSION, AUTHOR, AboutForm.FormAbout.Companies.Delta, false, DESCRIPTION + NewFirmwareVersion.ToString() + ".");
            FrmAbout.ShowDialog();
            FrmAbout.Dispose();
        }   //MnStrpHelpAbout_Click()
        #endregion

        /// <summary>
        /// Format handler that shows the release date as a long date in the current culture,
        /// leaving DBNull values as they are.
        /// </summary>
        private void ToLongDateStringFormat(object sender, ConvertEventArgs e)
        {
            if (!Convert.IsDBNull(e.Value))
            {
                e.Value = ((DateTime)e.Value).ToLongDateString();
            }
        }

        private void InitSystem()
        {
            TmrSystem = new Timer();
            // A 5 ms interval makes each SEC_ counter tick worth 5 ms; the Windows Forms timer may
            // fire less often, which stretches the timeouts.
            TmrSystem.Interval = 5;
            TmrSystem.Tick += new EventHandler(SystemHandler);
            TmrSystem.Enabled = true;

            HexMan = new HexManager();

            // Assigning the states through their setters sets the initial button states and
            // messages.
            SystemState = tSystemStates.IDLE;
            BootloadState = tBTLStates.INIT;

            StatStrpAM2FLVersion.Text = "V" + VERSION.ToString();
            ReleaseDate = AIRMOVE_SOFTWARE_RELEASE_DATE;
            NewFirmwareVersion = AIRMOVE_SOFTWARE_VERSION;

            ActiveControl = BtnConnectToAirmove;

        }   //InitSystem()
        /// <summary>
        /// The form binds to itself: the BindingSource holds a single item, this form, and each
        /// control shows one of its properties.
        /// </summary>
        private void InitBinding()
        {
            Bnd_Form = new BindingSource();

            // Setting the type first fixes the item schema, so the property bindings resolve
            // against Form1's properties.
            Bnd_Form.DataSource = typeof(Form1);
            Bnd_Form.Add(this);

            LblBootloadState.DataBindings.Add("Text", Bnd_Form, "BootloadMessage", true, DataSourceUpdateMode.OnPropertyChanged);
            LblCurrentMessage.DataBindings.Add("Text", Bnd_Form, "StateMessage", true, DataSourceUpdateMode.OnPropertyChanged);

            edtCurrentFirmwareVersion.DataBindings.Add("Text", Bnd_Form, "CurrentFirmwareVersion", true, DataSourceUpdateMode.OnPropertyChanged);
            edtBootloaderVersion.DataBindings.Add("Text", Bnd_Form, "BootLoaderVersion", true, DataSourceUpdateMode.OnPropertyChanged);

            edtVersion.DataBindings.Add("Text", Bnd_Form, "NewFirmwareVersion", true, DataSourceUpdateMode.OnPropertyChanged);
            edtReleaseDate.DataBindings.Add("Text", Bnd_Form, "ReleaseDate", true, DataSourceUpdateMode.OnPropertyChanged);
            // Attached after Add so it applies to the release date binding just created.
            edtReleaseDate.DataBindings["Text"].Format += new ConvertEventHandler(ToLongDateStringFormat);

        }   //InitBinding()
        #region Device communication handler
        /// <summary>
        /// Removes byte stuffing from a received buffer: 0x10 marks the next byte as literal, an
        /// unescaped 0x01 is dropped and an unescaped 0x04 closes the frame and triggers the CRC
        /// check. Example: 10 04 05 04 yields 04 05, then the final 04 checks the CRC over the
        /// first byte against the next two.
        /// </summary>
        private byte[] BuildRxFrame(byte[] BuffData, int BuffLength)
        {
            List<byte> Work = new List<byte>();
            bool PreviousCharEscaped;
            ushort RxCRC;
            PreviousCharEscaped = false;
            for (int I = 0; I < BuffLength; I++)
            {
                switch (BuffData[I])
                {
                    // An unescaped 0x01 is discarded rather than stored.
                    case 0x01:
                        {
                            if (PreviousCharEscaped)
                            {   //add escaped character
                                Work.Add(BuffData[I]);
                                PreviousCharEscaped = false;
                            }   //add escaped character
                            else
                            {   //not necessary or not valid
                            }   //not necessary or not valid
                        }
                        break;
                    case 0x04:
                        {
                            if (PreviousCharEscaped)
                            {   //add escaped character
                                Work.Add(BuffData[I]);
                                PreviousCharEscaped = false;
                            }   //add escaped character
                            else
                            {   //ready frame.. check CRC
                                // Needs at least two bytes, which are taken as the CRC; the rest
                                // of the frame is what PIC32_Message.CalculateCrc covers.
                                if (Work.Count > 1)
                                {   //there is data in frame buffer
                                    // The CRC bytes are combined in host byte order, so on
                                    // little-endian machines the low byte comes first.
                                    RxCRC = BitConverter.ToUInt16(new byte[2] { Work[Work.Count - 2], Work[Work.Count - 1] }, 0);
                                    if (PIC32_Message.CalculateCrc(Work, Work.Count - 2) == RxCRC)
                                    {
                                        RxFrameValid = true;
                                    }
                                }   //there is data in frame buffer
                            }   //ready frame.. check CRC
                        }
                        break;
                    // A second 0x10 straight after an escape is stored as data, so 10 10 yields
                    // one 0x10.
                    case 0x10:
                        {
                            if (PreviousCharEscaped)
                            {   //add escaped character
                                Work.Add(BuffData[I]);
                                PreviousCharEscaped = false;
                            }   //add escaped character
                            else
                            {   //next character is escaped character
                                PreviousCharEscaped = true;
                            }   //next character is escaped character
                        }
                        break;
                    default:
                        {
                            Work.Add(BuffData[I]);
                            PreviousCharEscaped = false;
                        }
                        break;
                }   //CharStuff
            }   //for I

            // The returned frame still ends with its two CRC bytes; RxFrameValid tells the caller
            // whether they matched.
            return Work.ToArray();

        }   //BuildRxFrame()

        private void HandleNoResponse()
        { }   //HandleNoResponse()
        /// <summary>
        /// Dispatches on the reply code in byte 1; each handled code is the matching command code
        /// sent elsewhere with bit 7 set (0x6F→0xEF, 0x02→0x82, 0x11→0x91, 0x12→0x92, 0x13→0x93).
        /// </summary>
        private void HandleResponse(byte[] RxData)
        {
            ushort Rx_crc;
            switch (RxData[1])
            {
                case 0xEF:
                    // The four bytes from offset 5 are read in host byte order as the running
                    // firmware version.
                    CurrentFirmwareVersion = BitConverter.ToUInt32(RxData, 5);
                    Flag.Response_Bootload_Received = true;
                    break;
                case 0x82:    //get bootloader version
                    // The bootloader version is the four bytes starting at offset 2.
                    BootLoaderVersion = BitConverter.ToUInt32(RxData, 2);
                    Flag.BTL_Version_Received = true;
                    break;
                case 0x91:    //ERASED_STATNR
                    BootloadFlag.FlashErased = true;
                    break;
                case 0x92:    //PROGRAMMED_STATNR
                    {
                        // Each acknowledgement sends the next chunk straight away; SystemHandler
                        // only watches the resulting flags to restart or expire the timeout.
                        if (SendProgramMessage())
                        {
                            BootloadFlag.NextProgramChunk = true;
                        }
                        else
                        {   //programming completed
                            BootloadFlag.ProgramCompleted = true;
                        }
                    }
                    break;
                case 0x93:    //VERIFIED_STATNR
                    {
                        // The device sends its CRC low byte first: bytes 0x34 at index 2 and 0x12
                        // at index 3 give 0x1234, compared with the Calc_crc saved by
                        // SendCRCMessage.
                        Rx_crc = (ushort)(RxData[3] << 8);
                        Rx_crc |= RxData[2];
                        if (Rx_crc == Calc_crc)
                        {
                            BootloadFlag.CRC_Correct = true;
                        }
                        else
                        {
                            BootloadFlag.Error = true;
                        }
                    }
                    break;

                case 0xFF:
                    //on startup, this message is returned. This means that the system is reset
                    break;

            }
        }   //HandleResponse()

        /// <summary>
        /// Packs hex records into one 0x12 program message; returns false without sending when no
        /// record is left, which HandleResponse treats as programming complete.
        /// </summary>
        private bool SendProgramMessage()
        {
            int BuffPosition = 0;
            int Cntr;
            byte[] TxData = new byte[1000];
            // After the first record, up to ten more are appended, so one message carries at most
            // eleven records.
            ushort Chunks = 10;

            // A return of 0 means the hex manager has no records left.
            Cntr = HexMan.GetNextHexRecord(ref TxData, BuffPosition, (uint)TxData.Length-5);
            if (Cntr == 0)
            {   //no more data
                return false;
            }   //no more data
            else
            {   //more data
                BuffPosition += Cntr;

                while (Chunks-- > 0)
                {
                    Cntr = HexMan.GetNextHexRecord(ref TxData, BuffPosition, (uint)TxData.Length-5);
                    BuffPosition += Cntr;
                }

                // Only the filled part of TxData, BuffPosition bytes, is passed as the payload
                // length.
                USBHIDMessage = new PIC32_Message(0x12, TxData, BuffPosition);
                Device.SendMessage(USBHIDMessage);

                return true;
            }
        }   //SendProgramMessage()

        /// <summary>
        /// Sends the 0x13 verify request: start address, end address and expected CRC, each
        /// little-endian, 10 bytes in all.
        /// </summary>
        private void SendCRCMessage()
        {
            uint MEMStartAddress = 0;
            uint MEMEndAddress = 0;
            int Position = 0;
            byte[] TxData = new byte[1000];

            // Fills the address range and stores the CRC in the Calc_crc field, which
            // HandleResponse compares with the device's answer later.
            HexMan.VerifyFlash(ref MEMStartAddress, ref MEMEndAddress, ref Calc_crc);

            // Least significant byte first, so 0x12345678 is sent as 78 56 34 12.
            TxData[Position++] = (byte)MEMStartAddress;
            TxData[Position++] = (byte)(MEMStartAddress >> 8);
            TxData[Position++] = (byte)(MEMStartAddress >> 16);
            TxData[Position++] = (byte)(MEMStartAddress >> 24);

            TxData[Position++] = (byte)MEMEndAddress;
            TxData[Position++] = (byte)(MEMEndAddress >> 8);
            TxData[Position++] = (byte)(MEMEndAddress >> 16);
            TxData[Position++] = (byte)(MEMEndAddress >> 24);

            // The CRC follows as two bytes, low byte first.
            TxData[Position++] = (byte)Calc_crc;
            TxData[Position++] = (byte)(Calc_crc >> 8);

            USBHIDMessage = new PIC32_Message(0x13, TxData, Position);
            Device.SendMessage(USBHIDMessage);

        }   //SendCRCMessage()

        /// <summary>
        /// Disconnects and releases the device, clears every request flag and marks the form
        /// disconnected; the device is set to null before Connection is cleared, so the setter has
        /// nothing to resend.
        /// </summary>
        private void ResetLoader()
        {
            Device.Disconnect();
            Device.Dispose();
            Device = null;
            // A fresh tFlags clears Connect and ResetApplication before the state returns to IDLE,
            // so the same click does not start a new connection.
            Flag = new tFlags();
            Connection = false;
        }
        #endregion

        private tBTLStates _BootloadState;
        tSystemStates _SystemState;
    }
}
