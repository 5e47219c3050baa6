/*
 * Builds the launcher's fixed-size window in code and links it both ways to a controller. Every
 * page is a hidden panel at the same position, and SelectPage shows one of them and marks its
 * navigation button. Command buttons made through Button go into one list and send their clicks to
 * Raise, which packs the current inputs into a dictionary and fires Command. The controller pushes
 * state back through the public Set methods. SetBusy, SetGameRunning and SetUpdates each re-run
 * Enable, so button availability follows the latest busy, running and update state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ForeverLauncher
{
/// <summary>
/// The main window, built in code: a navigation column, a header and one panel per page. Every
/// command button is named after its command and raises Command with the data the controller
/// reads; the controller fills the window through the Set methods.
/// </summary>
public sealed class LauncherForm:Form{
    /// <summary>
    /// Raised with the button's name and the dictionary Raise built; commands that Raise does not
    /// treat specially get an empty dictionary.
    /// </summary>
    public event Action<string,Dictionary<string,object>> Command;
    private static readonly Color Ink=Color.FromArgb(29,49,74),Muted=Color.FromArgb(111,127,147),Error=Color.FromArgb(196,43,28);
    /// <summary>
    /// Keyed by the seven page names. SelectPage walks pages and looks each key up in navigation,
    /// so both dictionaries must hold the same keys.
    /// </summary>
    private readonly Dictionary<string,PremiumPanel> pages=new Dictionary<string,PremiumPanel>();
    private readonly Dictionary<string,LauncherButton> navigation=new Dictionary<string,LauncherButton>();
    /// <summary>
    /// Holds every button created through Button, in creation order. Enable walks only this list,
    /// so the navigation and show-password buttons, which are added directly, are never disabled by
    /// it.
    /// </summary>
    private readonly List<LauncherButton> commands=new List<LauncherButton>();
    private readonly TextBox login,password,report;
    private readonly CheckBox remember;
    /// <summary>
    /// Filled in the Settings order; each box's Name is the settings key that Raise writes and
    /// ApplySettings reads.
    /// </summary>
    private readonly CheckBox[] options=new CheckBox[5];
    private readonly NumericUpDown cores;
    private readonly PremiumCombo language;
    private readonly Label status,service,installed,gameStatus,communityStatus,updateInstalled,updateAvailable,updateStatus,updateDetails;
    private readonly Panel gameEditors;
    private readonly PremiumServerList servers;
    private readonly ListView leaderboard,library;
    private readonly ProgressBar progress;
    /// <summary>
    /// The last update state from SetUpdates, whose Can flags Enable reads; it starts as a fresh
    /// view so Enable can run before the controller sets one.
    /// </summary>
    private UpdateView updates=new UpdateView();
    /// <summary>
    /// The hash from the last SetGameSettings, sent back with save-game-settings as
    /// expected_sha256.
    /// </summary>
    private string gameHash="";
    /// <summary>
    /// busy comes from SetBusy and running from SetGameRunning; both only feed Enable.
    /// </summary>
    private bool busy,running;

    public LauncherForm(string binaryRoot){
        // The icon is loaded from binaryRoot at construction, so a missing Community.ico makes the
        // window fail to build.
        Text="Forever Community";Icon=new Icon(Path.Combine(binaryRoot,"Community.ico"));Font=new Font("Segoe UI",9F);
        BackColor=Color.FromArgb(236,241,247);ClientSize=new Size(1100,722);FormBorderStyle=FormBorderStyle.FixedSingle;MaximizeBox=false;
        StartPosition=FormStartPosition.CenterScreen;
        var nav=Add(this,new PremiumPanel{Chrome=true},10,12,188,700);
        var hero=Add(this,new PremiumHero(),208,12,882,100);
        Caption(hero,"Forever Community",26,16,500,36,18,true).ForeColor=Color.White;
        installed=Caption(hero,"",28,60,440,22,9,false,"installed-version");installed.ForeColor=Color.FromArgb(214,226,240);
        service=Caption(hero,"",470,60,384,22,9,false,"service-status");service.TextAlign=ContentAlignment.TopRight;
        var bar=Add(this,new PremiumPanel{Shadow=false,Chrome=true},208,680,882,32);
        status=Caption(bar,"Ready.",14,6,854,20,9,false,"status");status.AutoEllipsis=true;
        string[] names={"Play","Servers","Profile","Library","Settings","Updates","Support"};
        for(int i=0;i<names.Length;i++){
            string name=names[i];
            // Buttons stack 48 pixels apart from y=16, so Support, the seventh, sits at
            // 16+6*48=304. The name is copied into a loop-local variable so each click delegate
            // captures its own page.
            navigation[name]=Add(nav,new LauncherButton{Navigation=true,IconName=name,Name="nav-"+name,Text=name},10,16+i*48,168,44);
            navigation[name].Click+=delegate{SelectPage(name);};
            // All page panels share the same bounds and start hidden; SelectPage makes one of them
            // visible.
            pages[name]=Add(this,new PremiumPanel{Name="page-"+name,Visible=false},208,122,882,550);
        }

        var page=Page("Play","Sign in with your community login and game password, or play offline.");
        Caption(page,"Login",24,88,360,20);login=Add(page,new TextBox{Name="login"},24,110,360,26);
        Caption(page,"Game password",24,148,360,20);password=Add(page,new TextBox{Name="password",UseSystemPasswordChar=true},24,170,312,26);
        // Toggles masking directly instead of going through Button, so it never raises Command and
        // stays enabled while busy.
        Add(page,new LauncherButton{Name="show-password"},344,165,40,36).Click+=delegate{password.UseSystemPasswordChar=!password.UseSystemPasswordChar;};
        remember=Add(page,new CheckBox{Name="remember",Text="Remember my sign-in on this computer"},24,208,360,24);
        Button(page,"play-online","Play online",24,248,176,true);Button(page,"play-offline","Play offline",208,248,176);
        Button(page,"forget-login","Forget sign-in",24,300,176);Button(page,"recover-account","Recover account",208,300,176);

        page=Page("Servers",null);
        communityStatus=Caption(page,"",24,52,832,22,9,false,"community-status");
        servers=Add(page,new PremiumServerList{Name="servers"},24,84,834,396);servers.Columns.Add("",812);
        Button(page,"join-server","Join server",24,492,176,true);Button(page,"refresh-community","Refresh",208,492,176);

        page=Page("Profile","Your community figures and the leaderboard.");
        int n=0;
        // One tile per public CommunityProfile property, in the order GetProperties returns them,
        // four per row: the fifth (n=4) lands at column 0, row 1, x=24, y=150. Each value label is
        // named profile- plus the lowercased property name, which SetCommunityView looks up again.
        foreach(var p in typeof(CommunityProfile).GetProperties()){
            var tile=Add(page,new PremiumPanel{Shadow=false,Chrome=true},24+n%4*210,84+n/4*66,202,60);n++;
            // PlaySeconds becomes "Play seconds" through Words and then "Play time".
            Caption(tile,Words(p.Name).Replace("seconds","time"),12,6,180,18,8).ForeColor=Muted;
            Caption(tile,"–",12,26,180,26,12,true,"profile-"+p.Name.ToLowerInvariant());
        }
        // Column 1, Player, is the wide one: 834-24-2*140 = 530 pixels.
        leaderboard=List(page,"leaderboard",24,290,834,250,1,"Rank","Player","Points");

        page=Page("Library","Community campaigns installed for Solo play.");
        library=List(page,"library",24,84,834,396,0,"Campaign","Maps","Installed");
        Button(page,"import-campaign","Install campaign…",24,492,176,true);Button(page,"refresh-library","Refresh",208,492,176);

        page=Page("Settings",null);
        string[] keys={"classic","cpuCompatibility","lowPriority","openHub","showPlayerPictures"},texts={"Classic game","Processor compatibility mode","Lower game priority","Open the community hub","Show player pictures"};
        // i/3 picks the column and i%3 the row, so the fourth box (i=3) starts the second column
        // at x=304, y=56.
        for(int i=0;i<5;i++)options[i]=Add(page,new CheckBox{Name=keys[i],Text=texts[i]},24+i/3*280,56+i%3*28,270,24);
        // ApplySettings assigns the stored core count straight to Value, which throws for anything
        // outside 1 to 4.
        Caption(page,"Processor cores",584,58,130,20);cores=Add(page,new NumericUpDown{Name="cpuCores",Minimum=1,Maximum=4,Value=4},720,56,136,24);
        Caption(page,"Language",584,94,130,20);language=Add(page,new PremiumCombo{Name="language"},720,90,136,28);language.Items.AddRange(new object[]{"en","de"});
        // The combo is owner-drawn, so its drop-down items are drawn here.
        language.DrawItem+=(s,e)=>{e.DrawBackground();if(e.Index>=0)PremiumGraphics.DrawText(e.Graphics,(string)language.Items[e.Index],e.Font,e.Bounds,e.ForeColor,TextFormatFlags.VerticalCenter);};
        Button(page,"save-settings","Save settings",24,146,160,true);Button(page,"reset-settings","Restore defaults",192,146,160);
        Caption(page,"Game settings",24,200,160,24,11,true);
        gameStatus=Caption(page,"",184,203,672,20,9,false,"game-settings-status");gameStatus.AutoEllipsis=true;
        gameEditors=Add(page,new Panel{AutoScroll=true,BackColor=Color.White,BorderStyle=BorderStyle.FixedSingle},24,230,834,258);
        Button(page,"save-game-settings","Save game settings",24,498,176);Button(page,"reload-game-settings","Reload",208,498,120);
        Button(page,"reset-game-settings","Restore defaults",336,498,160);Button(page,"configure-game","Advanced settings",680,498,176);

        page=Page("Updates","Updates are verified against the community publisher before they install.");
        updateInstalled=Caption(page,"",24,88,600,22,9,false,"update-installed");updateAvailable=Caption(page,"",24,112,600,22,9,false,"update-available");
        updateStatus=Caption(page,"",24,148,832,22,10,true,"update-status");updateDetails=Caption(page,"",24,174,832,40,9,false,"update-details");
        progress=Add(page,new ProgressBar{Name="update-progress"},24,222,834,16);
        keys=new[]{"check-updates","download-update","install-update","cancel-update","import-update"};texts=new[]{"Check for updates","Download","Install","Cancel","Import installer…"};
        // Buttons sit 168 pixels apart, and only the first, check-updates, is primary.
        for(int i=0;i<5;i++)Button(page,keys[i],texts[i],24+i*168,256,160,i==0);

        page=Page("Support","Check your installation, export a safe report or open your player folders.");
        keys=new[]{"verify-files","export-diagnostics","open-profiles","website"};texts=new[]{"Verify files","Export diagnostics","Open player folders","Community website"};
        for(int i=0;i<4;i++)Button(page,keys[i],texts[i],24+i*184,88,176,i==0);
        report=Add(page,new TextBox{Name="support-report",Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,BackColor=Color.White},24,140,834,396);
        // An empty view puts dashes in the profile tiles before the controller loads anything, and
        // Enable sets the first button states.
        SetCommunityView(new CommunityView());SelectPage("Play");Enable();
    }

    /// <summary>
    /// Returns the control with its own type, so the constructor can place it and assign a field in
    /// one expression.
    /// </summary>
    private static T Add<T>(Control parent,T control,int x,int y,int w,int h)where T:Control{control.SetBounds(x,y,w,h);parent.Controls.Add(control);return control;}
    private static Label Caption(Control parent,string text,int x,int y,int w,int h,float size=9,bool bold=false,string name=""){
        var label=Add(parent,new Label{Text=text,Name=name,ForeColor=Ink},x,y,w,h);
        // Only captions with a non-default size or weight get their own font; the rest inherit the
        // parent's.
        if(size!=9||bold)label.Font=new Font(parent.Font.FontFamily,size,bold?FontStyle.Bold:FontStyle.Regular);
        return label;
    }
    private PremiumPanel Page(string name,string subtitle){
        var page=pages[name];Caption(page,name,24,14,400,34,15,true);
        if(subtitle!=null)Caption(page,subtitle,24,52,832,22).ForeColor=Muted;
        return page;
    }
    private void Button(Control parent,string name,string text,int x,int y,int w,bool primary=false){
        var button=Add(parent,new LauncherButton{Name=name,Text=text,Primary=primary},x,y,w,40);
        button.Click+=delegate{Raise(name);};commands.Add(button);
    }
    /// <summary>
    /// A details list whose column number wide takes the width the others leave.
    /// </summary>
    private static ListView List(Control parent,string name,int x,int y,int w,int h,int wide,params string[] columns){
        var list=Add(parent,new ListView{Name=name,View=View.Details,FullRowSelect=true,MultiSelect=false,HeaderStyle=ColumnHeaderStyle.Nonclickable,BorderStyle=BorderStyle.FixedSingle},x,y,w,h);
        for(int i=0;i<columns.Length;i++)list.Columns.Add(columns[i],i==wide?w-24-(columns.Length-1)*140:140);
        return list;
    }
    /// <summary>
    /// "resolutionWidth" → "Resolution width".
    /// </summary>
    private static string Words(string name){string s=Regex.Replace(name,"(?<=.)[A-Z]",m=>" "+m.Value.ToLowerInvariant());return char.ToUpperInvariant(s[0])+s.Substring(1);}

    private void Raise(string name){
        var data=new Dictionary<string,object>();
        // Both play commands carry the normalized login; only play-online adds the password and
        // the remember flag.
        if(name.StartsWith("play-")){LoginView l=ReadLogin();data["login"]=l.Login;if(name=="play-online"){data["password"]=l.Password;data["remember"]=l.Remember;}}
        // Sends an empty login when no server is selected, or when the selected row's Tag is not a
        // ServerCard.
        if(name=="join-server"){var card=servers.SelectedItems.Count>0?servers.SelectedItems[0].Tag as ServerCard:null;data["login"]=card==null?"":card.Login;}
        // language.SelectedItem is passed as is, including null while nothing is selected.
        if(name=="save-settings"){foreach(var o in options)data[o.Name]=o.Checked;data["cpuCores"]=(int)cores.Value;data["language"]=language.SelectedItem;}
        // Sends only the edited fields, together with the hash of the settings they were edited
        // from.
        if(name=="save-game-settings"){data["changes"]=ReadGameSettings();data["expected_sha256"]=gameHash;}
        // With no subscriber the click does nothing.
        if(Command!=null)Command(name,data);
    }
    /// <summary>
    /// Busy turns every command off but cancel-update, which follows the update view like the other
    /// update buttons; a running game turns off the commands that start it.
    /// </summary>
    private void Enable(){
        // With busy false and running true, play-online and join-server turn off while
        // refresh-community stays on. With busy true, every command but cancel-update turns off,
        // whatever the update flags are.
        foreach(var b in commands){
            string n=b.Name;
            b.Enabled=n=="cancel-update"?updates.CanCancel:!busy&&(n=="check-updates"?updates.CanCheck:n=="download-update"?updates.CanDownload:
                n=="install-update"?updates.CanInstall:n=="import-update"?updates.CanImport:!running||!(n.StartsWith("play-")||n=="join-server"||n=="configure-game"));
        }
    }

    /// <summary>
    /// Expects every option name plus cpuCores and language; a missing key throws, and so does a
    /// value that is not a boxed bool or int.
    /// </summary>
    public void ApplySettings(Dictionary<string,object> s){
        foreach(var o in options)o.Checked=(bool)s[o.Name];
        cores.Value=(int)s["cpuCores"];language.SelectedItem=s["language"];
    }
    public void SetLogin(LoginView v){login.Text=v.Login;password.Text=v.Password;remember.Checked=v.Remember;}
    /// <summary>
    /// " Player " becomes "player"; the password is passed exactly as typed.
    /// </summary>
    public LoginView ReadLogin(){return new LoginView{Login=login.Text.Trim().ToLowerInvariant(),Password=password.Text,Remember=remember.Checked};}
    public void ClearPassword(){password.Text="";}
    public void SetInstalledVersion(string v){installed.Text=v;}
    /// <summary>
    /// The view is stored before Enable runs, so the update buttons follow it at once. Progress
    /// must lie in the bar's 0 to 100 range, or the assignment throws.
    /// </summary>
    public void SetUpdates(UpdateView v){
        updates=v;updateInstalled.Text="Installed version: "+v.InstalledVersion;updateAvailable.Text="Available version: "+v.AvailableVersion;
        updateStatus.Text=v.Status;updateStatus.ForeColor=v.IsError?Error:Ink;updateDetails.Text=v.Details;progress.Value=v.Progress;Enable();
    }
    /// <summary>
    /// null keeps the header's pale text colour; true and false pick a green or red tint.
    /// </summary>
    public void SetServiceStatus(string text,bool? ok){
        service.Text=text;service.ForeColor=ok==true?Color.FromArgb(134,226,176):ok==false?Color.FromArgb(255,160,150):Color.FromArgb(214,226,240);
    }
    public void SetBusy(bool value){busy=value;Enable();}
    public void SetStatus(string text,bool error){status.Text=text;status.ForeColor=error?Error:Ink;}
    /// <summary>
    /// One editor per supported key in the codec's field order: a check box for b, a numeric box
    /// with the field's range for i and f (widened to hold a stored value outside it). Each editor
    /// keeps its shown value in Tag, so ReadGameSettings can tell which ones were edited.
    /// </summary>
    public void SetGameSettings(GameSettingsView v){
        // Old editors are disposed from index 0 until none are left, because disposing a control
        // removes it from gameEditors.Controls.
        gameHash=v.ExpectedSha256;gameStatus.Text=v.Status;gameStatus.ForeColor=v.IsError?Error:Muted;
        while(gameEditors.Controls.Count>0)gameEditors.Controls[0].Dispose();
        // Reset after clearing, so the new editors are laid out from the top rather than shifted
        // by an old scroll offset.
        gameEditors.AutoScrollPosition=Point.Empty;
        int n=0;
        foreach(var f in GameSettingsCodec.Fields){
            if(!v.SupportedKeys.Contains(f.Name))continue;
            // Three editors per row, 270 pixels apart and 30 high: the fourth editor (n=3) goes to
            // x=12, y=40.
            int x=12+n%3*270,y=10+n/3*30;n++;
            // Every supported key needs a value here, or the lookup throws.
            object value=v.Values[f.Name];
            if(f.Type=='b'){Add(gameEditors,new CheckBox{Name="game-"+f.Name,Text=Words(f.Name),Checked=(bool)value,Tag=value},x,y,260,24);continue;}
            decimal d=Convert.ToDecimal(value,CultureInfo.InvariantCulture);
            Caption(gameEditors,Words(f.Name),x,y+3,162,20);
            // A stored 12 in a field ranged 0 to 10 widens Maximum to 12, so setting Value does
            // not throw. Float fields show two decimals and step by 0.05.
            Add(gameEditors,new NumericUpDown{Name="game-"+f.Name,Maximum=Math.Max(d,(decimal)f.Maximum),Minimum=Math.Min(d,(decimal)f.Minimum),
                DecimalPlaces=f.Type=='f'?2:0,Increment=f.Type=='f'?.05M:1,Value=d,Tag=d},x+166,y,90,24);
        }
    }
    /// <summary>
    /// Returns only the editors whose value differs from the one kept in Tag, keyed by the name
    /// without its "game-" prefix. Fields with decimals come back as float and the rest as int, so
    /// an untouched form gives an empty dictionary. Caption labels match neither cast and are
    /// skipped.
    /// </summary>
    public Dictionary<string,object> ReadGameSettings(){
        var changes=new Dictionary<string,object>();
        foreach(Control c in gameEditors.Controls){
            var box=c as CheckBox;var number=c as NumericUpDown;
            if(box!=null&&box.Checked!=(bool)box.Tag)changes[c.Name.Substring(5)]=box.Checked;
            if(number!=null&&number.Value!=(decimal)number.Tag)changes[c.Name.Substring(5)]=number.DecimalPlaces>0?(object)(float)number.Value:(int)number.Value;
        }
        return changes;
    }
    /// <summary>
    /// Any name that is not a page key hides every page.
    /// </summary>
    public void SelectPage(string page){
        foreach(var p in pages){p.Value.Visible=p.Key==page;navigation[p.Key].Selected=p.Key==page;navigation[p.Key].Invalidate();}
    }
    /// <summary>
    /// The server and leaderboard lists are rebuilt from scratch. Profile labels show a dash when
    /// there is no profile; a long property is shown as hours and minutes, so 3725 seconds reads "1
    /// h 2 min".
    /// </summary>
    public void SetCommunityView(CommunityView v){
        communityStatus.Text=v.Status;communityStatus.ForeColor=v.IsError?Error:Muted;
        servers.Items.Clear();
        // The card is kept in Tag so Raise can send the selected server's login with join-server.
        foreach(var s in v.Servers)servers.Items.Add(new ListViewItem(new[]{s.Name,s.Players.ToString(CultureInfo.CurrentCulture),s.Map}){Tag=s});
        leaderboard.Items.Clear();
        foreach(var r in v.Leaderboard)leaderboard.Items.Add(new ListViewItem(new[]{r.Rank.ToString(CultureInfo.CurrentCulture),r.Nickname,r.Points.ToString(CultureInfo.CurrentCulture)}));
        foreach(var p in typeof(CommunityProfile).GetProperties()){
            object o=v.Profile==null?null:p.GetValue(v.Profile,null);
            // Takes the first match, since the constructor created one label per property under
            // this name.
            Controls.Find("profile-"+p.Name.ToLowerInvariant(),true)[0].Text=o==null?"–":o is long?(long)o/3600+" h "+(long)o/60%60+" min":Convert.ToString(o,CultureInfo.CurrentCulture);
        }
    }
    public void SetLibrary(IEnumerable<LibraryItem> items){
        library.Items.Clear();
        foreach(var i in items)library.Items.Add(new ListViewItem(new[]{i.Title,i.MapCount.ToString(CultureInfo.CurrentCulture),i.InstalledAt}));
    }
    public void SetSupportReport(string text){report.Text=text;}
    public void SetGameRunning(bool value){running=value;Enable();}
}
}
