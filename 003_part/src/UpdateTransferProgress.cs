/*
 * Runs an operation on a worker thread once the dialog is shown and closes the dialog when the
 * operation ends, keeping any exception in Failure for the caller. The operation reports a stage
 * and counts through Report, which drops repeats and posts the display update to the UI thread.
 * Closing is cancelled until the work is done.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

// Reports bounded download/install progress without allowing close mid-operation.
internal sealed class UpdateTransferProgress : Form
{
    readonly Label status;readonly SetupBar bar;readonly Action<Action<string,long,long>> operation;
    /// <summary>
    /// lastPercent starts at -2 so that even a first report of unknown size (-1) gets shown.
    /// </summary>
    internal Exception Failure;bool done;int lastPercent=-2;string lastStage="";
    internal UpdateTransferProgress(string title,Action<Action<string,long,long>> work)
    {
        operation=work;Text="DWG2 — "+title;ClientSize=new System.Drawing.Size(540,165);
        StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedDialog;
        MaximizeBox=false;MinimizeBox=false;ControlBox=false;
        BackColor=System.Drawing.Color.FromArgb(13,27,44);ForeColor=System.Drawing.Color.FromArgb(241,245,250);Font=new System.Drawing.Font("Segoe UI",10);
        Controls.Add(new Label(){Text=title,Location=new System.Drawing.Point(24,20),Size=new System.Drawing.Size(492,30),Font=new System.Drawing.Font("Segoe UI",13,System.Drawing.FontStyle.Bold)});
        status=new Label(){Text="Starting...",Location=new System.Drawing.Point(24,60),Size=new System.Drawing.Size(492,30)};
        bar=new SetupBar(){Location=new System.Drawing.Point(24,105),Size=new System.Drawing.Size(492,24),Marquee=true};
        Controls.Add(status);Controls.Add(bar);
        FormClosing+=(s,e)=>{if(!done)e.Cancel=true;};
        Shown+=async(_,__)=>{try{await Task.Run(()=>operation(Report));}catch(Exception error){Failure=error;}done=true;Close();};
    }
    internal static int Percentage(long completed,long total)
    {
        // A total of zero or less means unknown size and returns -1, which switches the bar to
        // marquee. For 3 of 8 the result is 37.5, truncated to 37, and the decimal multiply avoids
        // long overflow.
        if(total<=0)return -1;
        if(completed<0||completed>total)throw new InvalidDataException("Invalid update progress.");
        return (int)(100m*completed/total);
    }
    void Report(string stage,long completed,long total)
    {
        int percent=Percentage(completed,total);
        if(percent==lastPercent&&stage==lastStage)return;
        lastPercent=percent;lastStage=stage;
        if(!IsDisposed&&IsHandleCreated)BeginInvoke(new Action(()=>{
            if(IsDisposed)return;
            status.Text=stage+(percent<0?"":"  "+percent+"%");
            bar.Marquee=percent<0;if(percent>=0)bar.Value=percent;
        }));
    }
}
