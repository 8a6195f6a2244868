/*
 * Reports installation progress in two windows. Setup work gets a SetupProgress; each Report maps
 * a local fraction onto the shared 0–100 scale and passes the SetupUpdate to an optional observer
 * and, on the UI thread, to the Progress form's Apply, which draws it on a custom-painted
 * SetupBar. The update window is its own entry point: it polls a JSON status file written by a
 * worker process and watches that process's id. Both dialogs refuse to close until their work ends
 * or fails, except the update window in preview mode.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Diagnostics;

/// <summary>
/// Snapshot handed to sinks; Percent stays at 0–99 during work and reaches 100 only through
/// Complete.
/// </summary>
sealed class SetupUpdate {
    internal readonly int Percent;
    internal readonly string Message;
    internal SetupUpdate(int percent,string message){Percent=percent;Message=message;}
}
sealed class SetupProgress {
    /// <summary>
    /// Every instance made by Range shares one State, so the rising percent, last message, cancel
    /// flag and completion are tracked once under Gate; Sink runs while that lock is held.
    /// </summary>
    sealed class State { internal readonly object Gate=new object();internal int Percent;internal string Message="";internal bool CanCancel=true;internal bool Completed;internal readonly Action<SetupUpdate> Sink; internal State(Action<SetupUpdate> sink){Sink=sink;} }
    readonly State state;
    /// <summary>
    /// Absolute bounds of this instance's slice on the 0–100 scale.
    /// </summary>
    readonly double first,last;
    internal SetupProgress(Action<SetupUpdate> sink):this(new State(sink),0,100){}
    SetupProgress(State shared,double start,double end){state=shared;first=start;last=end;}
    /// <summary>
    /// start and end are fractions of this instance's own slice, so nesting composes: on the root,
    /// Range(0.5,1) covers 50–100, and Range(0,0.5) of that covers 50–75.
    /// </summary>
    internal SetupProgress Range(double start,double end){if(start<0||end>1||end<start)throw new ArgumentOutOfRangeException("range");return new SetupProgress(state,first+(last-first)*start,first+(last-first)*end);}
    internal bool CanCancel{get{lock(state.Gate){return state.CanCancel;}}}
    internal void DisableCancellation(){lock(state.Gate){state.CanCancel=false;}}
    /// <summary>
    /// The fraction is clamped to 0–1, mapped, floored and capped at 99 so only Complete shows 100;
    /// fraction 0.5 in the 50–75 slice gives 62. Updates that would lower the percent, repeat the
    /// same percent and message, or come after completion are dropped.
    /// </summary>
    internal void Report(double fraction,string message){var value=Math.Min(99,(int)Math.Floor(first+(last-first)*Math.Max(0,Math.Min(1,fraction))));lock(state.Gate){if(state.Completed||value<state.Percent||(value==state.Percent&&message==state.Message))return;state.Percent=value;state.Message=message;state.Sink(new SetupUpdate(value,message));}}
    /// <summary>
    /// Changes only the text and keeps the last percent.
    /// </summary>
    internal void ReportText(string message){lock(state.Gate){if(state.Completed||message==state.Message)return;state.Message=message;state.Sink(new SetupUpdate(state.Percent,message));}}
    /// <summary>
    /// Runs once; later Report and ReportText calls are ignored.
    /// </summary>
    internal void Complete(){lock(state.Gate){if(state.Completed)return;state.Completed=true;state.Percent=100;state.Message="Your game is ready.";state.Sink(new SetupUpdate(100,state.Message));}}
}
sealed class SetupBar : Control {
    int value;bool marquee;int offset;
    /// <summary>
    /// Turning the marquee on starts the 40 ms timer that moves the band; turning it off stops it.
    /// </summary>
    internal bool Marquee{get{return marquee;}set{marquee=value;animation.Enabled=value;Invalidate();}}
    readonly Timer animation=new Timer{Interval=40};
    /// <summary>
    /// Clamped to 0–100 and mirrored into the accessible description for screen readers.
    /// </summary>
    internal int Value{get{return value;}set{this.value=Math.Max(0,Math.Min(100,value));AccessibleDescription=this.value+" percent";Invalidate();}}
    /// <summary>
    /// Each tick moves the band 8 pixels and wraps at Width+120 so the 120-pixel band fully leaves
    /// the right edge before it returns; Max(1,…) avoids a modulo by zero at zero width.
    /// </summary>
    internal SetupBar(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);AccessibleRole=AccessibleRole.ProgressBar;AccessibleName="Installation progress";animation.Tick+=delegate{offset=(offset+8)%Math.Max(1,Width+120);Invalidate();};}
    protected override void OnPaint(PaintEventArgs e){
        var r=new Rectangle(0,0,Width-1,Height-1);
        using(var track=new SolidBrush(Color.FromArgb(22,42,67)))e.Graphics.FillRectangle(track,r);
        // Excludes a 2-pixel margin on each side; at Width 560 and value 50 the fill is 278
        // pixels.
        var fill=(int)Math.Round((Width-4)*value/100.0);
        if(marquee){
            // The band trails offset by 120 pixels and is clipped to the inner area, so it slides
            // in from the left.
            int from=Math.Max(2,offset-120),to=Math.Min(Width-2,offset);
            if(to>from)using(var movingFill=new SolidBrush(Color.FromArgb(230,184,92)))e.Graphics.FillRectangle(movingFill,from,2,to-from,Height-4);
        } else if(fill>0)using(var progressFill=new SolidBrush(Color.FromArgb(230,184,92)))e.Graphics.FillRectangle(progressFill,2,2,fill,Height-4);
        using(var border=new Pen(Color.FromArgb(96,130,164)))e.Graphics.DrawRectangle(border,r);
    }
    protected override void Dispose(bool disposing){if(disposing)animation.Dispose();base.Dispose(disposing);}
}
sealed class Progress : Form {
    readonly Label caption,percentage,status;
    readonly SetupBar bar;
    readonly SetupProgress progress;
    readonly System.Threading.CancellationTokenSource cancel=new System.Threading.CancellationTokenSource();
    Exception failure;
    bool done;
    int shownPercent;
    /// <summary>
    /// preview leaves the work unstarted so RenderPreview can draw a still frame.
    /// </summary>
    Progress(Action<SetupProgress,System.Threading.CancellationToken>action,bool cancellable,Action<SetupUpdate>observer,bool preview=false){
        Text="Dynasty Warriors: Gundam 2 — Setup";
        ClientSize=new Size(620,220);TopMost=true;AutoScaleDimensions=new SizeF(96,96);AutoScaleMode=AutoScaleMode.Dpi;StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;ControlBox=cancellable;
        BackColor=Color.FromArgb(13,27,44);ForeColor=Color.FromArgb(241,245,250);Font=new Font("Segoe UI",10F);
        var heading=new Label{Text="DYNASTY WARRIORS: GUNDAM 2",Location=new Point(30,24),Size=new Size(560,26),Font=new Font("Segoe UI",11F,FontStyle.Bold),ForeColor=Color.FromArgb(230,184,92)};
        caption=new Label{Text="Installing...",Location=new Point(30,78),Size=new Size(420,32),Font=new Font("Segoe UI",16F)};
        percentage=new Label{Text="0%",Location=new Point(476,78),Size=new Size(114,32),Font=new Font("Segoe UI",16F),TextAlign=ContentAlignment.TopRight,AccessibleName="Installation percent"};
        bar=new SetupBar{Location=new Point(30,120),Size=new Size(560,30)};
        status=new Label{Text="Preparing setup...",Location=new Point(30,163),Size=new Size(560,36),ForeColor=Color.FromArgb(179,196,213),AutoEllipsis=true};
        Controls.AddRange(new Control[]{heading,caption,percentage,bar,status});
        // The sink may run on the worker thread inside SetupProgress's lock, so it only queues
        // Apply with BeginInvoke; updates before the handle exists or after disposal reach just
        // the observer.
        progress=new SetupProgress(delegate(SetupUpdate update){if(observer!=null)observer(update);if(!IsDisposed&&IsHandleCreated)BeginInvoke((Action)delegate{Apply(update);});});
        if(!cancellable)progress.DisableCancellation();
        // Closing is refused until the work finishes; a cancellable run only signals the token and
        // keeps the window up until the action returns.
        FormClosing+=delegate(object sender,FormClosingEventArgs e){if(!done){e.Cancel=true;if(progress.CanCancel){cancel.Cancel();caption.Text="Cancelling...";status.Text="Keeping your existing installation safe...";}}};
        // Apply(100) is called directly because the BeginInvoke from Complete may still be queued;
        // the one-second pause shows the finished state. Any exception, cancellation included, is
        // stored, and the form closes either way.
        if(!preview)Shown+=async delegate{try{await Task.Run(delegate{action(progress,cancel.Token);});progress.Complete();Apply(new SetupUpdate(100,"Your game is ready."));await Task.Delay(1000);}catch(Exception e){failure=e;}done=true;Close();};
    }
    /// <summary>
    /// The percent never goes back here either, since queued BeginInvoke calls may run after a
    /// newer update.
    /// </summary>
    void Apply(SetupUpdate update){if(update.Percent<shownPercent)return;shownPercent=update.Percent;bar.Value=update.Percent;percentage.Text=update.Percent+"%";status.Text=update.Message;if(update.Percent==100)caption.Text="Setup complete";}
    /// <summary>
    /// Blocks until the dialog closes, then rethrows the worker's exception on the calling thread.
    /// </summary>
    internal static void Run(Action<SetupProgress,System.Threading.CancellationToken>action,bool cancellable,Action<SetupUpdate>observer=null){using(var progress=new Progress(action,cancellable,observer)){progress.ShowDialog();if(progress.failure!=null)throw progress.failure;}}
    /// <summary>
    /// Shows the form with no work, applies one fixed percent and saves a PNG of the window to
    /// output.
    /// </summary>
    internal static void RenderPreview(string output,int percent){using(var progress=new Progress(delegate{},false,null,true)){
        progress.Show();Application.DoEvents();progress.Apply(new SetupUpdate(percent,percent==100?"Your game is ready.":"Preparing your game..."));progress.Refresh();
        using(var bitmap=new Bitmap(progress.Width,progress.Height))
        {
            progress.DrawToBitmap(bitmap,new Rectangle(Point.Empty,progress.Size));
            bitmap.Save(output,ImageFormat.Png);
        }
        // done must be set first or FormClosing would cancel the close.
        progress.done=true;progress.Close();
    }}
}
// Shows only visible update progress. Installation is owned by the worker.
sealed class UpdateInstallProgress:Form{
    /// <summary>
    /// poll reads the status file every 100 ms once the window is shown.
    /// </summary>
    readonly Label caption,status;readonly SetupBar bar;readonly Timer poll=new Timer{Interval=100};
    /// <summary>
    /// terminal marks done or failed; finished records when done was first seen, for the delayed
    /// close.
    /// </summary>
    readonly string path;readonly int worker;readonly bool preview;bool terminal;DateTime finished;
    [DllImport("user32.dll")]static extern bool ShowWindow(IntPtr window,int command);
    [DllImport("user32.dll")]static extern bool SetForegroundWindow(IntPtr window);
    internal void ShowVisible(){
        Show();WindowState=FormWindowState.Normal;
        // ShowWindow with command 5 plus SetForegroundWindow pushes the window to the front even
        // when it was started from another process. Without user32 (Mono) the window is only
        // activated.
        try{ShowWindow(Handle,5);}catch(TypeLoadException){}BringToFront();Activate();try{SetForegroundWindow(Handle);}catch(TypeLoadException){}
    }
    /// <summary>
    /// Property names are lowercase to match the keys of the JSON status file.
    /// </summary>
    internal sealed class Status{public string state{get;set;}public string message{get;set;}public long completed{get;set;}public long total{get;set;}}
    internal UpdateInstallProgress(string statePath,int workerPid,bool isPreview=false){
        path=Path.GetFullPath(statePath);worker=workerPid;preview=isPreview;
        Text="Dynasty Warriors: Gundam 2 — Updating";ClientSize=new Size(620,220);TopMost=true;AutoScaleDimensions=new SizeF(96,96);AutoScaleMode=AutoScaleMode.Dpi;StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;ControlBox=preview;
        BackColor=Color.FromArgb(13,27,44);ForeColor=Color.FromArgb(241,245,250);Font=new Font("Segoe UI",10F);
        Controls.Add(new Label{Text="DYNASTY WARRIORS: GUNDAM 2",Location=new Point(30,24),Size=new Size(560,26),Font=new Font("Segoe UI",11F,FontStyle.Bold),ForeColor=Color.FromArgb(230,184,92)});
        caption=new Label{Text="Updating...",Location=new Point(30,78),Size=new Size(560,32),Font=new Font("Segoe UI",16F)};
        bar=new SetupBar{Location=new Point(30,120),Size=new Size(560,30),Marquee=true};
        bar.AccessibleName="Update installation progress";
        status=new Label{Text="Preparing the update...",Location=new Point(30,163),Size=new Size(560,36),ForeColor=Color.FromArgb(179,196,213),AutoEllipsis=true};
        Controls.AddRange(new Control[]{caption,bar,status});
        // The window can close only after a terminal state, or at any time in preview.
        FormClosing+=delegate(object s,FormClosingEventArgs e){if(!terminal&&!preview)e.Cancel=true;};
        poll.Tick+=delegate{ReadStatus();};
        Shown+=delegate{poll.Start();Activate();};
    }
    /// <summary>
    /// Stops polling and turns the close box back on so the user can dismiss the message.
    /// </summary>
    void Failed(string message){
        terminal=true;bar.Marquee=false;caption.Text="Update needs attention";status.Text=message;
        ControlBox=true;poll.Stop();
    }
    /// <summary>
    /// I/O, access and argument errors anywhere in a tick are ignored, so the next tick simply
    /// tries again.
    /// </summary>
    void ReadStatus(){try{if(File.Exists(path)){
        // Files larger than 8192 bytes are rejected before being read.
        if(new FileInfo(path).Length>8192){Failed("Invalid update status. See logs/update-install.log.");return;}
        var update=new JavaScriptSerializer().Deserialize<Status>(File.ReadAllText(path));
        if(update==null)return;
        // Messages are cut to 240 characters.
        status.Text=update.message!=null&&update.message.Length>240?update.message.Substring(0,240):update.message;
        bar.Marquee=update.total<=0;
        // A total at or below zero means the size is unknown, so the bar animates; otherwise
        // completed/total is clamped to 0–100 in decimal, so 3 of 4 gives 75.
        if(update.total>0)bar.Value=(int)Math.Min(100m,Math.Max(0m,100m*update.completed/update.total));
        if(update.state=="failed"){Failed(status.Text);return;}
        if(update.state=="done"&&!terminal){terminal=true;finished=DateTime.UtcNow;caption.Text="Update complete";bar.Marquee=false;bar.Value=100;}
        // In preview the window stays open with fixed text; otherwise a tick more than 750 ms
        // after done closes it, so the finished state is seen briefly.
        if(terminal&&preview){caption.Text="Preview complete";status.Text="No files installed. Close this window when you have finished checking.";}
        else if(terminal&&DateTime.UtcNow-finished>TimeSpan.FromMilliseconds(750))Close();
    }
    // While not terminal, the worker counts as stopped if it has exited or if no process has that
    // id, which GetProcessById reports with ArgumentException; this check runs even when the
    // status file is missing.
    if(!terminal)try{using(var process=Process.GetProcessById(worker))if(process.HasExited)Failed("The update stopped. See logs/update-install.log.");}catch(ArgumentException){Failed("The update stopped. See logs/update-install.log.");}
    }catch(IOException){}catch(UnauthorizedAccessException){}catch(ArgumentException){}}
    protected override void Dispose(bool disposing){if(disposing)poll.Dispose();base.Dispose(disposing);}
    /// <summary>
    /// Expects a status path, a positive worker pid and an optional third argument, where only
    /// --preview turns on preview; a wrong count or a bad pid returns 2 without showing a window.
    /// </summary>
    [STAThread]static int Main(string[] args){if(args.Length<2||args.Length>3)return 2;int pid;if(!int.TryParse(args[1],out pid)||pid<=0)return 2;bool preview=args.Length==3&&args[2]=="--preview";Application.EnableVisualStyles();using(var form=new UpdateInstallProgress(args[0],pid,preview)){form.ShowVisible();Application.Run(form);}return 0;}
}
