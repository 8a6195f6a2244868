/*
 * Shows a fixed-size dialog that offers an update download, asks to close and install, or, through
 * Information, shows a one-button notice. The result comes from DialogResult, which is set either
 * by the buttons or by WndProc when a gamepad message reaches the active form. A named window
 * property marks the prompt while it is on screen.
 */
using System.Windows.Forms;

// Defaults to No; gamepad accept and decline arrive as a custom window message.
internal sealed class UpdatePrompt : Form
{
    bool information;
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet=System.Runtime.InteropServices.CharSet.Unicode)] static extern bool SetProp(nint window,string name,nint value);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet=System.Runtime.InteropServices.CharSet.Unicode)] static extern nint RemoveProp(nint window,string name);
    protected override void WndProc(ref Message message)
    {
        const int Gamepad=0x8319;
        // Only the active prompt reacts; on another form the message goes to the default handler.
        // wParam 1 accepts and 2 declines, and in information mode both give OK; any other value
        // also falls through.
        if(message.Msg==Gamepad&&Form.ActiveForm==this)
        {
            var button=message.WParam;
            if(button.ToInt32()==1){DialogResult=information?DialogResult.OK:DialogResult.Yes;Close();return;}
            if(button.ToInt32()==2){DialogResult=information?DialogResult.OK:DialogResult.No;Close();return;}
        }
        base.WndProc(ref message);
    }
    internal UpdatePrompt(string root,string tag):this(root,tag,false){}
    internal UpdatePrompt(string root,string tag,bool install)
    {
        this.Text=install?"DWG2 — Install update":"DWG2 — Update available";ClientSize=new System.Drawing.Size(500,220);
        FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;StartPosition=FormStartPosition.CenterScreen;
        BackColor=System.Drawing.Color.FromArgb(16,25,43);ForeColor=System.Drawing.Color.White;Font=new System.Drawing.Font("Segoe UI",10);
        Controls.Add(new Label(){Text=install?"Close and install the update?":"DWG2 Recomp "+tag+" is available",Location=new System.Drawing.Point(24,22),Size=new System.Drawing.Size(455,30),Font=new System.Drawing.Font("Segoe UI",13,System.Drawing.FontStyle.Bold)});
        Controls.Add(new Label(){Text=install?"Save your progress first. Yes closes the game and launcher, installs the update, then launches the game. No installs after you quit.":"Download the update now. You can choose when to close and install after it is verified.",Location=new System.Drawing.Point(24,68),Size=new System.Drawing.Size(455,54)});
        var yes=new Button(){Text=install?"✕ / A  —  Close and install":"✕ / A  —  Update",DialogResult=DialogResult.Yes,Location=new System.Drawing.Point(24,148),Size=new System.Drawing.Size(215,46),BackColor=System.Drawing.Color.FromArgb(200,160,55),ForeColor=System.Drawing.Color.Black};
        var no=new Button(){Text=install?"○ / B  —  Later":"○ / B  —  Not now",DialogResult=DialogResult.No,Location=new System.Drawing.Point(260,148),Size=new System.Drawing.Size(215,46)};
        // Focus starts on No, and Escape maps to No through CancelButton.
        Controls.Add(yes);Controls.Add(no);AcceptButton=yes;CancelButton=no;ActiveControl=no;
        // The window property is set once the handle exists and is removed when the form closes,
        // so it marks a prompt that is currently on screen; without user32 (Mono) there is no mark.
        Shown+=(_,__)=>{try{SetProp(Handle,"DWG2.UpdatePrompt",new System.IntPtr(1));}catch(System.TypeLoadException){}};FormClosed+=(_,__)=>{try{RemoveProp(Handle,"DWG2.UpdatePrompt");}catch(System.TypeLoadException){}};
    }
    internal static UpdatePrompt Information(string title,string message)
    {
        var prompt=new UpdatePrompt("","",false);prompt.information=true;prompt.Text="DWG2 — "+title;
        // Controls[0] and Controls[1] are the title and message labels, relying on the order the
        // constructor adds them, and the message is made taller for longer text.
        prompt.Controls[0].Text=title;prompt.Controls[1].Text=message;prompt.Controls[1].Height=76;
        var yes=(Button)prompt.AcceptButton;var no=(Button)prompt.CancelButton;
        // The single button spans both button slots (24 to 475) and sits below the taller message.
        // It is also made the cancel button, so Escape yields OK as well.
        no.Visible=false;yes.Text="✕ / A  —  Continue";yes.DialogResult=DialogResult.OK;yes.Width=451;yes.Top=162;
        prompt.ClientSize=new System.Drawing.Size(500,230);
        prompt.AcceptButton=yes;prompt.CancelButton=yes;prompt.ActiveControl=yes;
        return prompt;
    }
}
