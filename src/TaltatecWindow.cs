/*
 * Builds the launcher window and drives it in one of two modes: setup mode installs the bundle
 * into a chosen folder, and normal mode checks or patches an existing install. Long work runs on
 * the thread pool through Run or Install, with the shared working flag blocking re-entry and
 * window closing until it finishes. The patch engine reports progress from worker threads through
 * UpdateProgress, which marshals onto the UI thread. A 40 ms timer advances frame, and OnPaint
 * uses it to sway the background and drift star crosses.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

public sealed class TaltatecWindow : Form {
    /// <summary>
    /// Folder holding the running executable, with any trailing separator trimmed so the installer
    /// script gets a clean root path.
    /// </summary>
    private readonly string bundle;
    /// <summary>
    /// Not readonly because Install replaces it with the folder the user picks.
    /// </summary>
    private string install;
    /// <summary>
    /// Setup mode needs both conditions: the executable name contains "Setup" (any case), and
    /// "--portable" is absent.
    /// </summary>
    private readonly bool setup;
    private readonly string[] args;
    private readonly Image art, emblem;
    private readonly Timer motion;
    private readonly Label status, phase, title;
    private readonly TaltatecProgress progress;
    private readonly Button play, repair, rollback;
    private TaltatecPatchEngine engine;
    /// <summary>
    /// Re-entrancy guard shared by Run and Install, which return early while it is set; the
    /// FormClosing handler also cancels closing while it is set.
    /// </summary>
    private bool working;
    /// <summary>
    /// Animation counter advanced once per timer tick and read only by OnPaint.
    /// </summary>
    private int frame;

    public TaltatecWindow(string[] arguments) {
        motion = new Timer { Interval = 40 };
        status = new Label(); phase = new Label(); title = new Label();
        progress = new TaltatecProgress();
        play = new Button(); repair = new Button(); rollback = new Button();
        args = arguments;
        bundle = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        setup = Path.GetFileName(Application.ExecutablePath).IndexOf("Setup", StringComparison.OrdinalIgnoreCase) >= 0 && Array.IndexOf(args, "--portable") < 0;
        // Setup installs into a fixed subfolder of the user's local application data, with the
        // dialog able to change it later; otherwise the bundle folder is used in place.
        install = setup ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaltatecRO") : bundle;
        Text = "Taltatec RO · ประตูแห่งดวงดาว";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        ClientSize = new Size(1120, 650);
        MinimumSize = new Size(1136, 689);
        StartPosition = FormStartPosition.CenterScreen;
        DoubleBuffered = true;
        Font = new Font("Leelawadee UI", 11f);
        BackColor = Color.FromArgb(15, 12, 30);
        art = Resource("Taltatec.Gateway"); emblem = Resource("Taltatec.Emblem");
        var panel = new Panel {
            Bounds = new Rectangle(704, 35, 382, 577), BackColor = Color.FromArgb(23, 19, 40),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right
        };
        Controls.Add(panel);
        title.Text = setup ? "เตรียมออกเดินทาง" : "ประตูสู่ Taltatec";
        title.ForeColor = Color.FromArgb(249, 220, 165); title.Font = new Font("Leelawadee UI", 23f, FontStyle.Bold);
        title.SetBounds(25, 29, 332, 55); panel.Controls.Add(title);
        Label sub = new Label { Text = "ดวงดาวนำทาง · การผจญภัยครั้งใหม่", ForeColor = Color.FromArgb(198, 190, 220), Bounds = new Rectangle(27, 89, 330, 35) };
        panel.Controls.Add(sub);
        phase.ForeColor = Color.FromArgb(240, 222, 184); phase.SetBounds(27, 167, 330, 52);
        phase.Text = setup ? "ติดตั้ง Taltatec RO ลงในเครื่องของคุณ" : "กำลังตรวจแพตช์…";
        panel.Controls.Add(phase);
        progress.SetBounds(27, 232, 330, 12); progress.Style = ProgressBarStyle.Marquee; panel.Controls.Add(progress);
        status.ForeColor = Color.FromArgb(205, 197, 224); status.SetBounds(27, 260, 330, 115); status.AutoSize = false; panel.Controls.Add(status);
        Style(play, true); play.Text = setup ? "ติดตั้งเกม  →" : "เข้าสู่เกม  →"; play.SetBounds(27, 389, 330, 52); play.Enabled = setup;
        // Until an engine exists in setup mode, the main button runs Install; once Install
        // succeeds it launches the game instead.
        play.Click += delegate { if (setup && engine == null) Install(); else Play(); }; panel.Controls.Add(play);
        Style(repair, false); repair.Text = "ตรวจไฟล์ทั้งหมด"; repair.SetBounds(27, 456, 158, 39); repair.Enabled = !setup;
        repair.Click += delegate { Run(delegate { engine.Check(true); }); }; panel.Controls.Add(repair);
        Style(rollback, false); rollback.Text = "รุ่นก่อนหน้า"; rollback.SetBounds(199, 456, 158, 39); rollback.Enabled = !setup;
        rollback.Click += delegate { Run(delegate { engine.Rollback(); }); }; panel.Controls.Add(rollback);
        LinkLabel links = new LinkLabel {
            Text = "สมัครบัญชี     เว็บไซต์     เว็บหลัก", ForeColor = Color.White, LinkColor = Color.FromArgb(236, 206, 150),
            ActiveLinkColor = Color.White, VisitedLinkColor = Color.FromArgb(236, 206, 150), Bounds = new Rectangle(27, 520, 330, 32)
        };
        // Each link spans its label's position found in the text, so the three labels must each
        // appear exactly as written in Text.
        links.Links.Clear(); links.Links.Add(links.Text.IndexOf("สมัครบัญชี"), "สมัครบัญชี".Length, "https://game.example/register");
        links.Links.Add(links.Text.IndexOf("เว็บไซต์"), "เว็บไซต์".Length, "https://game.example/");
        links.Links.Add(links.Text.IndexOf("เว็บหลัก"), "เว็บหลัก".Length, "https://studio.example/");
        links.LinkClicked += delegate(object s, LinkLabelLinkClickedEventArgs e) { Process.Start((string)e.Link.LinkData); };
        panel.Controls.Add(links);
        CheckBox reduced = new CheckBox {
            Text = "ลดการเคลื่อนไหว", ForeColor = Color.White, BackColor = Color.FromArgb(23, 19, 40),
            Bounds = new Rectangle(30, 598, 225, 29), Anchor = AnchorStyles.Bottom | AnchorStyles.Left
        };
        Controls.Add(reduced);
        // Stopping the timer freezes frame, so the background and stars repaint at a fixed
        // position.
        reduced.CheckedChanged += delegate { if (reduced.Checked) motion.Stop(); else motion.Start(); Invalidate(); };
        motion.Tick += delegate { frame++; Invalidate(); if (progress.Style == ProgressBarStyle.Marquee) progress.Invalidate(); };
        motion.Start();
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (working) { e.Cancel = true; status.Text = "กำลังตรวจหรือติดตั้งไฟล์ กรุณารอให้เสร็จก่อนปิดค่ะ"; } };
        Shown += delegate {
            if (!setup) {
                engine = new TaltatecPatchEngine(install); engine.Progress = UpdateProgress;
                // The first check runs only after the window is shown, so the UI is visible while
                // Run works; "--rollback" replaces the normal check.
                Run(delegate { if (Array.IndexOf(args, "--rollback") >= 0) engine.Rollback(); else engine.Check(false); });
            } else { phase.Text = "พร้อมติดตั้ง"; progress.Style = ProgressBarStyle.Continuous; progress.Value = 0;
                status.Text = "เลือกโฟลเดอร์ติดตั้ง ระบบจะตรวจไฟล์ทั้งหมดก่อนเข้าเกม\n\nใช้บัญชีใหม่ของ Taltatec RO"; }
        };
    }
    private Image Resource(string name) {
        // Image.FromStream needs its stream to stay open, so the image is copied into a new Bitmap
        // before the stream is closed.
        using (Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) { if(s==null)throw new IOException("Launcher artwork missing."); using(var i=Image.FromStream(s)) return new Bitmap(i); }
    }
    private void Style(Button b, bool primary) {
        b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderColor = Color.FromArgb(190,159,100);
        b.BackColor = primary ? Color.FromArgb(222,186,119) : Color.FromArgb(44,35,65);
        b.ForeColor = primary ? Color.FromArgb(28,21,42) : Color.FromArgb(246,233,208);
        b.Font = new Font("Leelawadee UI", primary ? 15f : 10f, primary ? FontStyle.Bold : FontStyle.Regular); b.Cursor = Cursors.Hand;
    }
    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e); Graphics g=e.Graphics; g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Taking the larger ratio makes the art cover the whole client area, cropping the
        // overflow. For example, a 1120×650 client area and a 1000×500 image give max(1.12, 1.3) =
        // 1.3, so the image is drawn at 1300×650.
        float scale=Math.Max((float)ClientSize.Width/art.Width,(float)ClientSize.Height/art.Height), w=art.Width*scale,h=art.Height*scale;
        // The sine term sways the art horizontally by up to 5 px; at one frame per 40 ms, a full
        // cycle takes about 3142 frames, roughly two minutes.
        g.DrawImage(art,(ClientSize.Width-w)/2f+(float)Math.Sin(frame*.002)*5f,(ClientSize.Height-h)/2f,w,h);
        using(var veil=new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle,Color.FromArgb(5,5,5,15),Color.FromArgb(180,7,5,24),System.Drawing.Drawing2D.LinearGradientMode.Horizontal)) g.FillRectangle(veil,ClientRectangle);
        g.DrawImage(emblem,42,32,87,87);
        using(Font f=new Font("Georgia",31f,FontStyle.Bold)) using(var b=new SolidBrush(Color.FromArgb(254,224,172))) g.DrawString("TALTATEC RO",f,b,145f,52f);
        using(Font f=new Font("Leelawadee UI",24f,FontStyle.Bold)) using(var b=new SolidBrush(Color.White)) g.DrawString("ก้าวผ่านประตูแห่งดวงดาว",f,b,45f,455f);
        using(Font f=new Font("Leelawadee UI",12f)) using(var b=new SolidBrush(Color.FromArgb(236,228,245))) g.DrawString("ออกเดินทาง สร้างมิตรภาพ และเขียนตำนานของคุณ",f,b,49f,505f);
        // Draws 32 small crosses that drift right at 0.14, 0.20 or 0.26 px per frame and up at
        // 0.16 px per frame. The double modulo on y keeps it non-negative, because C# % returns a
        // negative result for a negative dividend. Alpha steps through 75, 110, 145 and 180 by i %
        // 4.
        for(int i=0;i<32;i++){float x=(i*117+frame*(.14f+(i%3)*.06f))%ClientSize.Width,y=((i*79-frame*.16f)%ClientSize.Height+ClientSize.Height)%ClientSize.Height;using(Pen p=new Pen(Color.FromArgb(75+(i%4)*35,255,225,166),1.2f)){g.DrawLine(p,x-3,y,x+3,y);g.DrawLine(p,x,y-3,x,y+3);}}
    }
    /// <summary>
    /// Called from worker threads, so it posts the update with BeginInvoke instead of touching
    /// controls directly, and clamps the value to the bar's 0–100 range.
    /// </summary>
    private void UpdateProgress(string text, int value) { if(IsDisposed)return; BeginInvoke((Action)delegate { phase.Text=text; progress.Style=ProgressBarStyle.Continuous; progress.Value=Math.Max(0,Math.Min(100,value)); }); }
    private async void Run(Action work) {
        // Disables all three buttons first, so no second command can start while the engine works.
        if(working)return; working=true; play.Enabled=repair.Enabled=rollback.Enabled=false; progress.Style=ProgressBarStyle.Marquee; status.Text="";
        // Play becomes available only when the engine reports Ready; the status line shows the
        // first eight characters of the engine's version string.
        try { await Task.Run(work); play.Enabled=engine.Ready; status.Text="Taltatec RO · "+(engine.Portable?"โหมดพกพา":"พร้อมตรวจและโหลดแพตช์อัตโนมัติ")+"\nรุ่น "+engine.Version.Substring(0,8); }
        catch(Exception x) { phase.Text="ยังเตรียมเกมไม่สำเร็จ"; status.Text=x.Message+"\nดาวน์โหลดชุดติดตั้งใหม่ได้จากเว็บไซต์ค่ะ"; progress.Style=ProgressBarStyle.Continuous; progress.Value=0; play.Enabled=false; }
        finally { working=false; repair.Enabled=rollback.Enabled=(engine!=null&&!engine.Portable); CaptureQA(); }
    }
    private async void Install() {
        // The dialog starts at the current install folder, and the chosen folder replaces install
        // before any work begins.
        using(var dialog=new FolderBrowserDialog{Description="เลือกโฟลเดอร์ Taltatec RO",SelectedPath=install}) { if(working||dialog.ShowDialog(this)!=DialogResult.OK)return; install=dialog.SelectedPath; }
        working=true; play.Enabled=false; progress.Style=ProgressBarStyle.Marquee; phase.Text="กำลังติดตั้งและตรวจไฟล์…"; status.Text="เก็บรุ่นก่อนหน้าไว้ และเปิดเกมเมื่อไฟล์ครบแล้วค่ะ";
        // The engine is created only after the installer script exits successfully, then checks
        // the new folder before play is enabled.
        try { await Task.Run(delegate { RunInstaller(); }); engine=new TaltatecPatchEngine(install); engine.Progress=UpdateProgress; await Task.Run(delegate { engine.Check(false); }); title.Text="ประตูสู่ Taltatec"; play.Text="เข้าสู่เกม  →"; play.Enabled=engine.Ready; status.Text="ติดตั้งเรียบร้อย · เปิดเกมจากไอคอน Taltatec RO บน Desktop ได้เลยค่ะ"; }
        catch(Exception x) { phase.Text="ติดตั้งยังไม่สำเร็จ"; status.Text=x.Message; engine=null; play.Enabled=true; }
        finally { working=false; repair.Enabled=rollback.Enabled=engine!=null; }
    }
    /// <summary>
    /// Quotes one argument for the Windows command-line parser. Backslashes before a quote are
    /// doubled and the quote escaped, and trailing backslashes are doubled so they do not escape
    /// the closing quote. For example, C:\A\ becomes "C:\A\\".
    /// </summary>
    private static string Quote(string value) {
        string escaped=Regex.Replace(value,@"(\\*)""","$1$1\\\"");
        return "\""+Regex.Replace(escaped,@"(\\+)$","$1$1")+"\"";
    }
    private void RunInstaller() {
        string script=Path.Combine(bundle,"delivery.ps1");
        var info=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),@"WindowsPowerShell/v1.0/powershell.exe")) {
            UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,
            StandardOutputEncoding=System.Text.Encoding.UTF8,StandardErrorEncoding=System.Text.Encoding.UTF8,
            Arguments="-NoProfile -ExecutionPolicy Bypass -File "+Quote(script)+" -Action Install -BundleRoot "+Quote(bundle)+" -InstallRoot "+Quote(install)+" -NonInteractive"
        };
        using(Process p=new Process{StartInfo=info}) { string errors="";
            // Each stdout line becomes the phase text. A line like "copy 3/8" gives 100*3/8 = 37
            // through integer division; any other line resets the bar to 0.
            p.OutputDataReceived+=delegate(object s,DataReceivedEventArgs e){ if(e.Data!=null) { Match m=Regex.Match(e.Data,@"^(verify|copy) (\d+)/(\d+)$"); int value=0; if(m.Success) value=(int)(100L*long.Parse(m.Groups[2].Value)/long.Parse(m.Groups[3].Value)); UpdateProgress(e.Data,value); } };
            p.ErrorDataReceived+=delegate(object s,DataReceivedEventArgs e){ if(e.Data!=null)errors+=e.Data+"\n";};
            // Asynchronous reads start before WaitForExit so neither redirected pipe fills and
            // stalls the script; any nonzero exit code is raised with the collected stderr text.
            p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine(); p.WaitForExit(); if(p.ExitCode!=0) throw new IOException(errors);
        }
    }
    /// <summary>
    /// Closes the launcher only after a successful launch; on failure play is disabled and the
    /// error is shown.
    /// </summary>
    private void Play() { try { engine.Launch(); Close(); } catch(Exception x) { status.Text=x.Message; play.Enabled=false; } }
    private void CaptureQA() {
        // Active only when "--qa-capture" is followed by a path argument.
        int index=Array.IndexOf(args,"--qa-capture"); if(index<0||index+1>=args.Length)return;
        // The full path must begin with a fixed directory prefix, otherwise capture stops with an
        // exception.
        string path=Path.GetFullPath(args[index+1]); if(!path.StartsWith(@"F:\Projects\ro-next\logs\taltatec-",StringComparison.OrdinalIgnoreCase))throw new IOException("Owned QA capture path required.");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using(Bitmap bitmap=new Bitmap(Width,Height)) { DrawToBitmap(bitmap,new Rectangle(0,0,Width,Height)); bitmap.Save(path,System.Drawing.Imaging.ImageFormat.Png); }
        // Writes a small JSON file beside the PNG holding the engine's readiness and full version.
        File.WriteAllText(path+".json","{\"ready\":"+(engine.Ready?"true":"false")+",\"version\":\""+engine.Version+"\"}");
        if(Array.IndexOf(args,"--qa-play")>=0&&engine.Ready)play.PerformClick(); else Close();
    }
    /// <summary>
    /// Disposes the timer and the two bitmap copies this form owns.
    /// </summary>
    protected override void Dispose(bool disposing) { if(disposing) { motion.Dispose(); art.Dispose(); emblem.Dispose(); } base.Dispose(disposing); }
}
