/*
 * Strips formatting from the clipboard by reading its Unicode text and writing only that text
 * back, which replaces any richer formats stored with it. Started with "--tray", the program runs
 * a hidden form that registers Ctrl+Alt+T as a global hotkey. The form also shows a tray icon
 * whose menu can trigger the same conversion, and each conversion shows a small fading toast. With
 * any other arguments, it converts once, shows a balloon tip and exits. The toast and its two
 * timers are held in fields so that a new conversion can tear down the previous toast before
 * showing its own.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

/// <summary>
/// The form itself is never meant to be seen. Its window handle exists to receive the hotkey
/// message and to keep the message loop alive while the tray icon is shown.
/// </summary>
class PlainTextClipboard : Form
{
    [DllImport("user32.dll")]
    static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    const int HOTKEY_ID = 1;
    /// <summary>
    /// These are the Win32 modifier flags and virtual-key code that RegisterHotKey expects. Ctrl
    /// and Alt are OR-ed into one fsModifiers value.
    /// </summary>
    const uint MOD_CONTROL = 0x0002;
    const uint MOD_ALT = 0x0001;
    const uint VK_T = 0x54;

    NotifyIcon trayIcon;
    /// <summary>
    /// Both toast timers are created in ShowToast and only stopped and disposed at the start of the
    /// next ConvertClipboard, so the fields hold the last toast's timers until then.
    /// </summary>
    Form activeToast;
    System.Windows.Forms.Timer activeToastTimer;
    System.Windows.Forms.Timer activeFadeTimer;

    public PlainTextClipboard()
    {
        // A minimized, borderless, fully transparent window that is kept out of the taskbar stays
        // hidden even though Application.Run shows it.
        this.ShowInTaskbar = false;
        this.WindowState = FormWindowState.Minimized;
        this.FormBorderStyle = FormBorderStyle.None;
        this.Opacity = 0;

        trayIcon = new NotifyIcon
        {
            Icon = GetEmbeddedIcon(),
            Text = "PlainTextClipboard (Ctrl+Alt+T)",
            Visible = true,
            ContextMenuStrip = new ContextMenuStrip()
        };

        trayIcon.ContextMenuStrip.Items.Add("Convert now", null, (s, e) => ConvertClipboard());
        // A "-" item is added as a menu separator rather than as a clickable entry.
        trayIcon.ContextMenuStrip.Items.Add("-");
        trayIcon.ContextMenuStrip.Items.Add("About", null, (s, e) => ShowAbout());
        // Close runs OnFormClosing, which releases the hotkey and tray icon, and then ends
        // Application.Run.
        trayIcon.ContextMenuStrip.Items.Add("Exit", null, (s, e) => Close());
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Registration needs a real window handle, so it is done here rather than in the
        // constructor. The id is checked again in WndProc.
        if (!RegisterHotKey(this.Handle, HOTKEY_ID, MOD_CONTROL | MOD_ALT, VK_T))
        {
            MessageBox.Show("Failed to register hotkey (Ctrl+Alt+T). It may be in use by another application.", 
                "PlainTextClipboard", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            trayIcon.Visible = false;
            trayIcon.Dispose();
            // The process ends at once when the hotkey cannot be registered. The tray icon is
            // hidden and disposed first so it does not stay behind in the notification area.
            Environment.Exit(0);
        }
    }

    static Icon GetEmbeddedIcon()
    {
        // Each call extracts a new Icon from the running executable, and callers that only copy it
        // to a bitmap dispose it right after.
        return Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    }

    void ShowAbout()
    {
        Form aboutForm = new Form
        {
            Text = "About Plain Text Clipboard",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterScreen,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            Size = new Size(350, 280),
            BackColor = Color.White
        };

        Icon icon = GetEmbeddedIcon();
        PictureBox iconBox = new PictureBox
        {
            Image = icon.ToBitmap(),
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(48, 48),
            Location = new Point(20, 20)
        };
        // The picture is a copy, so the extracted icon's handle is released at once.
        icon.Dispose();

        Label titleLabel = new Label
        {
            Text = "Plain Text Clipboard",
            Font = new Font("Segoe UI", 14f, FontStyle.Bold),
            ForeColor = Color.FromArgb(51, 51, 51),
            AutoSize = true,
            Location = new Point(80, 20)
        };

        Label versionLabel = new Label
        {
            Text = "Version " + GetVersionString(),
            Font = new Font("Segoe UI", 9f),
            ForeColor = Color.FromArgb(102, 102, 102),
            AutoSize = true,
            Location = new Point(80, 48)
        };

        Label descLabel = new Label
        {
            Text = "Converts formatted clipboard text to plain text.",
            Font = new Font("Segoe UI", 9f),
            ForeColor = Color.FromArgb(51, 51, 51),
            Size = new Size(310, 20),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(10, 90)
        };

        Label hotkeyLabel = new Label
        {
            Text = "Hotkey: Ctrl+Alt+T",
            Font = new Font("Segoe UI", 9f),
            ForeColor = Color.FromArgb(51, 51, 51),
            Size = new Size(310, 20),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(10, 115)
        };

        Label copyrightLabel = new Label
        {
            Text = "© 2025 DalneVik Software",
            Font = new Font("Segoe UI", 8f),
            ForeColor = Color.FromArgb(128, 128, 128),
            Size = new Size(310, 20),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(10, 150)
        };

        LinkLabel linkLabel = new LinkLabel
        {
            Text = "www.dalnevik.example",
            Font = new Font("Segoe UI", 8f),
            Size = new Size(310, 20),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(10, 170)
        };
        // Clicking the link starts a process for the web address, which opens it with the system's
        // handler.
        linkLabel.LinkClicked += (s, e) => System.Diagnostics.Process.Start("https://www.dalnevik.example");

        // Setting DialogResult closes the modal dialog when the button is clicked, and
        // AcceptButton lets Enter do the same.
        Button okButton = new Button
        {
            Text = "OK",
            Size = new Size(75, 25),
            Location = new Point(255, 210),
            DialogResult = DialogResult.OK
        };

        aboutForm.Controls.Add(iconBox);
        aboutForm.Controls.Add(titleLabel);
        aboutForm.Controls.Add(versionLabel);
        aboutForm.Controls.Add(descLabel);
        aboutForm.Controls.Add(hotkeyLabel);
        aboutForm.Controls.Add(copyrightLabel);
        aboutForm.Controls.Add(linkLabel);
        aboutForm.Controls.Add(okButton);
        aboutForm.AcceptButton = okButton;

        aboutForm.ShowDialog();
        // A form shown as a dialog is only hidden when it closes, so its controls and handles are
        // released here.
        aboutForm.Dispose();
    }

    static string GetVersionString()
    {
        string version = Application.ProductVersion;
        int plusIndex = version.IndexOf('+');
        // Only a '+' after the first character cuts the string. For example, "1.4.0+9f2c" becomes
        // "1.4.0", while a string without '+' is returned unchanged.
        if (plusIndex > 0)
        {
            version = version.Substring(0, plusIndex);
        }
        return version;
    }

    protected override void WndProc(ref Message m)
    {
        const int WM_HOTKEY = 0x0312;
        // WParam carries the id given to RegisterHotKey, so other hotkey messages are ignored.
        // Every message, including this one, still goes on to the base handler.
        if (m.Msg == WM_HOTKEY && m.WParam.ToInt32() == HOTKEY_ID)
        {
            ConvertClipboard();
        }
        base.WndProc(ref m);
    }

    void ConvertClipboard()
    {
        // A previous toast is torn down first so that repeated hotkey presses replace the toast
        // instead of stacking several toasts in the same corner. Its timers are stopped before the
        // toast is closed so that neither timer acts on it afterwards.
        if (activeFadeTimer != null)
        {
            activeFadeTimer.Stop();
            activeFadeTimer.Dispose();
            activeFadeTimer = null;
        }
        if (activeToastTimer != null)
        {
            activeToastTimer.Stop();
            activeToastTimer.Dispose();
            activeToastTimer = null;
        }
        if (activeToast != null && !activeToast.IsDisposed)
        {
            activeToast.Close();
            activeToast = null;
        }

        try
        {
            if (Clipboard.ContainsText())
            {
                // Writing back only the Unicode text replaces the clipboard contents, so formats
                // such as HTML or RTF that came with the copied text are dropped.
                string text = Clipboard.GetText(TextDataFormat.UnicodeText);
                Clipboard.SetText(text, TextDataFormat.UnicodeText);
                ShowToast("Clipboard converted to plain text", ToolTipIcon.Info);
            }
            else
            {
                ShowToast("No text on clipboard", ToolTipIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            ShowToast("Error: " + ex.Message, ToolTipIcon.Error);
        }
    }

    void ShowToast(string message, ToolTipIcon tipIcon)
    {
        // Play system sound for success notifications
        if (tipIcon == ToolTipIcon.Info)
        {
            System.Media.SystemSounds.Asterisk.Play();
        }

        // The toast starts at zero opacity and is faded in by the first timer below.
        Form toast = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            BackColor = Color.FromArgb(50, 50, 50),
            ShowInTaskbar = false,
            TopMost = true,
            Size = new Size(300, 80),
            Opacity = 0
        };

        Icon icon = GetEmbeddedIcon();
        PictureBox iconBox = new PictureBox
        {
            Image = icon.ToBitmap(),
            SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(32, 32),
            Location = new Point(15, 24),
            BackColor = Color.Transparent
        };
        // The picture is a copy, so the extracted icon's handle is released at once.
        icon.Dispose();

        Label titleLabel = new Label
        {
            Text = "Plain Text Clipboard",
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            ForeColor = Color.White,
            AutoSize = true,
            Location = new Point(55, 12),
            BackColor = Color.Transparent
        };

        Label messageLabel = new Label
        {
            Text = message,
            Font = new Font("Segoe UI", 9f),
            ForeColor = Color.FromArgb(200, 200, 200),
            AutoSize = true,
            Location = new Point(55, 38),
            BackColor = Color.Transparent
        };

        toast.Controls.Add(iconBox);
        toast.Controls.Add(titleLabel);
        toast.Controls.Add(messageLabel);

        Rectangle screen = Screen.PrimaryScreen.WorkingArea;
        // The toast is placed in the bottom-right corner of the primary screen's working area, 10
        // pixels from each edge. For a working area of 1920×1040, it sits at (1610, 950).
        toast.Location = new Point(screen.Right - toast.Width - 10, screen.Bottom - toast.Height - 10);

        activeToast = toast;
        toast.Show();

        // Opacity rises by 0.1 every 30 ms, so the toast is fully opaque after about ten ticks,
        // roughly 300 ms.
        activeFadeTimer = new System.Windows.Forms.Timer { Interval = 30 };
        activeFadeTimer.Tick += (s, e) =>
        {
            // If the toast was closed before the fade finished, the timer stops itself instead of
            // touching a disposed form.
            if (toast.IsDisposed)
            {
                activeFadeTimer.Stop();
                return;
            }
            toast.Opacity += 0.1;
            if (toast.Opacity >= 1) activeFadeTimer.Stop();
        };
        activeFadeTimer.Start();

        // The toast closes after 2000 ms. The timer stops after its first tick, so it fires once.
        activeToastTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        activeToastTimer.Tick += (s, e) =>
        {
            activeToastTimer.Stop();
            if (toast != null && !toast.IsDisposed)
            {
                toast.Close();
                // The field is cleared only if it still points to this toast, so a newer toast
                // stored there is left alone.
                if (activeToast == toast) activeToast = null;
            }
        };
        activeToastTimer.Start();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The hotkey is unregistered while the handle is still valid, before base processing
        // closes the window.
        UnregisterHotKey(this.Handle, HOTKEY_ID);
        trayIcon.Visible = false;
        trayIcon.Dispose();
        base.OnFormClosing(e);
    }

    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        
        // Only an exact "--tray" first argument starts the resident hotkey mode. Any other
        // argument, or none, gives a single conversion.
        if (args.Length > 0 && args[0] == "--tray")
        {
            Application.Run(new PlainTextClipboard());
        }
        else
        {
            ConvertAndExit();
        }
    }

    /// <summary>
    /// This repeats ConvertClipboard's steps but reports through a balloon tip that ends the
    /// process, since no form exists in this mode.
    /// </summary>
    static void ConvertAndExit()
    {
        try
        {
            if (Clipboard.ContainsText())
            {
                string text = Clipboard.GetText(TextDataFormat.UnicodeText);
                Clipboard.SetText(text, TextDataFormat.UnicodeText);
                ShowToastAndExit("Clipboard converted to plain text", ToolTipIcon.Info);
            }
            else
            {
                ShowToastAndExit("No text on clipboard", ToolTipIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            ShowToastAndExit("Error: " + ex.Message, ToolTipIcon.Error);
        }
    }

    static void ShowToastAndExit(string message, ToolTipIcon tipIcon)
    {
        // A temporary tray icon is created because balloon tips can only be shown from a
        // NotifyIcon.
        NotifyIcon notifyIcon = new NotifyIcon
        {
            Icon = GetEmbeddedIcon(),
            Visible = true,
            BalloonTipTitle = "PlainTextClipboard",
            BalloonTipText = message,
            BalloonTipIcon = tipIcon
        };

        // Closing or clicking the balloon ends the message loop early, and the timer below is the
        // fallback if neither event fires.
        notifyIcon.BalloonTipClosed += (s, e) =>
        {
            notifyIcon.Dispose();
            Application.Exit();
        };
        notifyIcon.BalloonTipClicked += (s, e) =>
        {
            notifyIcon.Dispose();
            Application.Exit();
        };

        notifyIcon.ShowBalloonTip(2000);

        // The fallback exit runs 500 ms after the requested 2000 ms balloon timeout.
        System.Windows.Forms.Timer exitTimer = new System.Windows.Forms.Timer { Interval = 2500 };
        exitTimer.Tick += (s, e) =>
        {
            notifyIcon.Dispose();
            Application.Exit();
        };
        exitTimer.Start();

        // A message loop without a form is needed for the balloon events and the timer to fire. It
        // runs until one of the handlers calls Application.Exit, after which Main returns.
        Application.Run();
    }
}
