/*
 * Runs a bilingual Windows Forms client that opens a support session on a relay server, shows the
 * session ID and code, and asks the local user to approve each technician request before acting on
 * it. A 1.2-second timer drives Poll, which fetches the session snapshot (phase, pending request,
 * wallet profile, new chat events, screen demand) and then redraws every control through
 * UpdateControls. Button handlers share the acting flag, so a click is ignored while another
 * handler runs. Most async steps compare their captured Relay with the current field, so results
 * that arrive after the session ended or changed are dropped. The server address and language are
 * kept in a settings file between runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualBasic;

namespace PriviNo {
internal sealed class Desktop : Form {
 readonly TableLayoutPanel layout=new TableLayoutPanel();
 readonly TextBox address=new TextBox(),link=new TextBox(),draft=new TextBox(),feed=new TextBox();
 readonly Label state=new Label(),code=new Label(),pending=new Label(),wallet=new Label();
 readonly Color ink=Color.FromArgb(24,59,62);
 Button start,stop,copy,rotate,send,allow,refuse,share,attach,detach,lang;
 readonly List<Action> translations=new List<Action>();
 readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer(){Interval=1200};
 readonly CheckBox autoReport=new CheckBox(){AutoSize=true};
 /// <summary>
 /// request is the technician request from the latest snapshot. after is the last event sequence
 /// number received and is sent back on each poll. approvedLevel is the service level already
 /// approved, which is subtracted from a quoted level to get the charge.
 /// </summary>
 Relay relay; Dictionary<string,object> request; string phase="",requester="",id="",pwd="";
 /// <summary>
 /// When vip is true, every quoted charge is shown and answered as zero.
 /// </summary>
 bool en,polling,sharing,acting; int after,approvedLevel; bool vip;

/// <summary>
/// Vietnamese is the default; the English text is used only while en is set.
/// </summary>
string T(string vi,string english){ return en?english:vi; }
static string Str(Dictionary<string,object> obj,string key){ return Convert.ToString(obj[key]); }
/// <summary>
/// The stored closure lets a language switch rewrite the text of every bound control without
/// tracking the controls separately.
/// </summary>
void Bind(Control c,string vi,string english){ translations.Add(delegate{ c.Text=T(vi,english); }); c.Text=T(vi,english); }
/// <summary>
/// Each call appends one auto-sized row to the single-column layout, so controls appear top to
/// bottom in the order Row is called.
/// </summary>
void Row(Control c){ layout.RowCount++; layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); c.Margin=new Padding(0,3,0,5); layout.Controls.Add(c,0,layout.RowCount-1); }
FlowLayoutPanel Bar(){ FlowLayoutPanel p=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,WrapContents=true}; Row(p); return p; }
/// <summary>
/// The click wrapper does nothing while any wrapped handler is running. It shows exceptions in a
/// message box instead of letting them escape the UI event. It always clears acting and refreshes
/// the controls afterwards.
/// </summary>
Button Btn(FlowLayoutPanel bar,string vi,string english,Func<Task> fn){ Button b=new Button{AutoSize=true,FlatStyle=FlatStyle.Flat,BackColor=Color.White,ForeColor=ink,Padding=new Padding(6,3,6,3)}; b.FlatAppearance.BorderColor=Color.FromArgb(186,204,199); Bind(b,vi,english); bar.Controls.Add(b); b.Click+=async delegate { if(acting)return; acting=true; try{await fn();}catch(Exception ex){MessageBox.Show(this,ex.Message,"RemoteFix Studio");} finally{acting=false;UpdateControls();} }; return b; }
void Field(TextBox box,string vi,string english){ Label l=new Label{AutoSize=true,ForeColor=ink}; Bind(l,vi,english); Row(l); box.Dock=DockStyle.Top; Row(box); }

internal Desktop(){
 Text="RemoteFix Studio"; Font=new Font("Segoe UI",10F); BackColor=Color.FromArgb(245,248,244); StartPosition=FormStartPosition.CenterScreen; ClientSize=new Size(580,760); MinimumSize=new Size(400,480); AutoScaleMode=AutoScaleMode.Dpi;
 Panel host=new Panel{Dock=DockStyle.Fill,AutoScroll=true}; Controls.Add(host);
 layout.AutoSize=true; layout.Dock=DockStyle.Top; layout.ColumnCount=1; layout.Padding=new Padding(20); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); host.Controls.Add(layout);
 Label title=new Label{Text="RemoteFix Studio",AutoSize=true,Font=new Font("Segoe UI",22F,FontStyle.Bold),ForeColor=ink}; Row(title);
 // The pair is passed in reverse, so the button always names the language it switches to. It
 // reapplies all translations and saves the choice.
 FlowLayoutPanel lb=Bar(); lang=Btn(lb,"English","Tiếng Việt",delegate{en=!en; foreach(Action a in translations)a(); SavePrefs(); return Task.CompletedTask;});
 Field(address,"Máy chủ hỗ trợ","Support server"); address.Text="http://127.0.0.1:4782";
 // A local preference remembers the server; otherwise the MOTW marker is only a bootstrap hint for the first downloaded run.
 try{string[] saved=File.ReadAllLines(Path.Combine(prefDir,"settings.txt"));address.Text=saved[0];en=saved.Length>1&&saved[1]=="en";}
 catch(IOException){}
 catch(UnauthorizedAccessException){}
 // This runs only when no saved address replaced the default. It reads the executable's
 // Zone.Identifier stream and keeps just scheme, host and port from a HostUrl that uses https, has
 // no user info and has exactly the path /RemoteFix-Desktop.exe. For example, a download from an
 // https host on port 8443 yields that host and port with no path.
 if(address.Text=="http://127.0.0.1:4782")try{string m=Application.ExecutablePath+":Zone.Identifier";foreach(string line in File.ReadAllLines(m))if(line.StartsWith("HostUrl=",StringComparison.OrdinalIgnoreCase)){Uri u;if(Uri.TryCreate(line.Substring(8),UriKind.Absolute,out u)&&u.Scheme=="https"&&u.UserInfo==""&&u.AbsolutePath=="/RemoteFix-Desktop.exe")address.Text=u.GetLeftPart(UriPartial.Authority);}}catch(IOException){}catch(UnauthorizedAccessException){}catch(NotSupportedException){}
 FlowLayoutPanel b1=Bar(); start=Btn(b1,"Tạo phiên","Start session",StartSession); stop=Btn(b1,"Kết thúc phiên","End session",EndSession);
 code.AutoSize=true; code.Font=new Font("Consolas",15F,FontStyle.Bold); Row(code);
 // Rotating replaces the shown code with the pin returned by the server. The ID is unchanged.
 FlowLayoutPanel b2=Bar(); copy=Btn(b2,"Sao chép ID và mã","Copy ID and code",delegate{Clipboard.SetText("ID: "+id+"  /  "+T("Mã: ","Code: ")+pwd);return Task.CompletedTask;}); rotate=Btn(b2,"Đổi mã","Rotate code",async delegate{pwd=Str(await relay.Post("rotate",new {}),"pin");UpdateControls();});
 state.AutoSize=true; Row(state); pending.AutoSize=true; pending.MaximumSize=new Size(490,0); Row(pending);
 FlowLayoutPanel b3=Bar(); allow=Btn(b3,"Cho phép","Allow",delegate{return Answer(true);}); refuse=Btn(b3,"Từ chối","Decline",delegate{return Answer(false);});
 FlowLayoutPanel b4=Bar(); share=Btn(b4,"Chia sẻ màn hình chính","Share primary screen",ToggleSharing);
 Bind(autoReport,"Tự duyệt báo cáo sức khỏe 12 mục trong phiên này","Auto-approve the 12-item health report for this session"); Row(autoReport);
 Field(link,"Mã liên kết ví (lấy trong mục Tài khoản & ví trên web)","Wallet link code (from the website account menu)");
 // Linking and unlinking poll right away, so the wallet label changes without waiting for the next
 // timer tick.
 FlowLayoutPanel b5=Bar(); attach=Btn(b5,"Liên kết ví","Link wallet",async delegate{await relay.Post("link",new {code=link.Text});link.Clear();await Poll();}); detach=Btn(b5,"Hủy liên kết ví","Unlink wallet",async delegate{await relay.Post("unlink",new {});await Poll();}); wallet.AutoSize=true; Row(wallet);
 Label flabel=new Label{AutoSize=true}; Bind(flabel,"Nhật ký & trao đổi","Session log & chat"); Row(flabel); feed.Dock=DockStyle.Top; feed.Multiline=true; feed.ReadOnly=true; feed.BackColor=Color.White; feed.Height=115; feed.ScrollBars=ScrollBars.Vertical; Row(feed);
 Field(draft,"Tin nhắn cho kỹ thuật viên","Message to technician"); draft.MaxLength=1500; FlowLayoutPanel b6=Bar(); send=Btn(b6,"Gửi tin nhắn","Send message",async delegate{await relay.Post("chat",new {text=draft.Text});draft.Clear();await Poll();});
 // Enter sends only while the send button is enabled, which means an approved session. Suppressing
 // the key press keeps the keystroke out of the text box.
 draft.KeyDown+=delegate(object sender,KeyEventArgs e){ if(e.KeyCode==Keys.Return&&send.Enabled){e.SuppressKeyPress=true;send.PerformClick();} };
 // While a session exists, the first close is cancelled and the form is disabled while EndSession
 // runs. EndSession sets relay to null, so the follow-up Close goes through. The closing flag
 // stops repeated close attempts from starting another EndSession.
 timer.Tick+=async delegate{await Poll();}; timer.Start(); FormClosing+=async delegate(object sender,FormClosingEventArgs e){ if(relay!=null){e.Cancel=true;if(!closing){closing=true;Enabled=false;await EndSession();Enabled=true;Close();}} };
 // Translations are reapplied because the language button was bound before the saved language was
 // loaded.
 foreach(Action a in translations)a(); UpdateControls();
}
/// <summary>
/// The first line holds the server address and the second holds "en" or "vi". Write failures are
/// ignored.
/// </summary>
void SavePrefs(){ try{Directory.CreateDirectory(prefDir);File.WriteAllLines(Path.Combine(prefDir,"settings.txt"),new[]{address.Text,en?"en":"vi"});}catch(IOException){}catch(UnauthorizedAccessException){} }
 /// <summary>
 /// Field initializers run before the constructor body, so prefDir is already set when the
 /// constructor reads the settings file. The environment variable overrides the default folder
 /// under local application data.
 /// </summary>
 string prefDir=Environment.GetEnvironmentVariable("STUDIO_PREFERENCES")??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PriviNo"); bool closing;
/// <summary>
/// The new Relay is stored in relay only after "new" returns an id, pin and token. On failure it is
/// disposed and the exception is rethrown for Btn to display. Resetting after to 0 makes the first
/// poll return the whole event history.
/// </summary>
async Task StartSession(){ Relay created=new Relay(address.Text); try{Dictionary<string,object> createdSession=await created.Post("new",new {}); id=Str(createdSession,"id"); pwd=Str(createdSession,"pin"); created.Token=Str(createdSession,"token"); relay=created; phase="waiting";request=null;after=0;approvedLevel=0;vip=false;sharing=false;feed.Clear();wallet.Text="";SavePrefs();UpdateControls();}catch{created.Dispose();throw;} }
/// <summary>
/// The Relay is not disposed here. Each caller disposes the instance it captured.
/// </summary>
void ResetSession(){ relay=null;request=null;phase="";sharing=false;autoReport.Checked=false;id="";pwd="";pending.Text="";wallet.Text="";UpdateControls(); }
/// <summary>
/// relay is cleared before "end" is posted, so a Poll or Answer still awaiting sees a different
/// relay and discards its result. Errors from "end" are swallowed because the local session is
/// already gone.
/// </summary>
async Task EndSession(){ Relay current=relay; if(current==null)return; ResetSession(); try{await current.Post("end",new {});}catch{} finally{current.Dispose();} }
/// <summary>
/// The code label splits the ID into groups of three, three and the rest, so 123456789 shows as "ID
/// 123 456 789". The code is appended only while waiting. A quote at level 50 with 20 already
/// approved shows a charge of 30, or 0 with vip. Any request kind not listed falls through to the
/// health-report text. Unlinking is allowed only while no level has been approved.
/// </summary>
void UpdateControls(){ bool active=relay!=null,approved=phase=="active",waiting=phase=="pending"||request!=null; address.Enabled=start.Enabled=!active; stop.Enabled=active; copy.Enabled=rotate.Enabled=phase=="waiting"; allow.Visible=refuse.Visible=waiting; send.Enabled=approved; share.Enabled=approved; attach.Enabled=active; detach.Enabled=active&&approvedLevel==0; draft.Enabled=approved; autoReport.Enabled=active;share.Text=sharing?T("Dừng chia sẻ màn hình","Stop screen sharing"):T("Chia sẻ màn hình chính","Share primary screen");share.BackColor=sharing?Color.MistyRose:Color.White; code.Text=active?"ID "+id.Substring(0,3)+" "+id.Substring(3,3)+" "+id.Substring(6)+(phase=="waiting"?"   ·   "+T("Mã ","Code ")+pwd:""):""; state.Text=approved?T("Đã kết nối với ","Connected to ")+requester:phase=="pending"?T("Đang chờ bạn duyệt kết nối.","Awaiting your approval."):active?T("Đang chờ kỹ thuật viên · mã có hiệu lực 10 phút.","Waiting for a technician · code valid for 10 minutes."):T("Chưa mở phiên.","No session open."); if(phase=="pending")pending.Text=requester+T(" muốn kết nối tới máy này."," wants to connect to this PC.");else if(request!=null){string k=Str(request,"kind");if(k=="quote")pending.Text=T("Nâng lên mức ","Raise service level to ")+Str(request,"level")+T(" xu. Phí lần này: "," coins. Charge now: ")+(vip?0:Convert.ToInt32(request["level"])-approvedLevel)+T(" xu."," coins.");else if(k=="assist")pending.Text=T("Mở Microsoft Quick Assist? Bạn duyệt quyền trong Quick Assist và đóng cửa sổ đó để dừng điều khiển.","Open Microsoft Quick Assist? Approve access in Quick Assist and close its window to end remote control.");else if(k=="dns")pending.Text=T("Cho phép Windows xóa bộ nhớ đệm DNS trên máy này?","Allow Windows to clear this PC's DNS resolver cache?");else if(k=="settings")pending.Text=T("Mở mục cài đặt Windows để bạn kiểm tra: ","Open this Windows Settings page for you to review: ")+Str(request,"panelTitle");else if(k=="vision")pending.Text=T("Gửi một ảnh toàn bộ màn hình chính tới mô hình AI của máy chủ cho câu hỏi: ","Send one full primary-screen image to the server's AI model for this question: ")+Str(request,"text");else pending.Text=T("Gửi báo cáo 12 mục về Windows, CPU, RAM, ổ đĩa, mạng, khởi động, cập nhật, dịch vụ và số lỗi hệ thống 24 giờ qua?","Share the 12-item report on Windows, CPU, RAM, disk, network, startup, updates, services and the 24-hour system error count?");} else pending.Text=""; }
/// <summary>
/// In the pending phase, declining ends and disposes the session locally. For a request, the
/// request is captured before any await. The health report is collected on the thread pool only for
/// an approved diagnostic, and the screen image is taken only for an approved vision request. The
/// DNS flush, settings page or Quick Assist launch runs only after the answer is posted. DNS and
/// settings outcomes are reported back under the same key.
/// </summary>
async Task Answer(bool yes){ Relay current=relay; if(current==null)return; if(phase=="pending"){await current.Post("accept",new{approved=yes});if(!ReferenceEquals(current,relay))return;if(!yes){ResetSession();current.Dispose();return;}phase="active";pwd="";}else if(request!=null){Dictionary<string,object> currentRequest=request;string kind=Str(currentRequest,"kind");string payload=yes&&kind=="diagnostic"?await Task.Run(HealthReport.Collect):"";if(!ReferenceEquals(current,relay))return;await current.Post("answer",new{key=Str(currentRequest,"key"),approved=yes,charged=vip?0:Convert.ToInt32(currentRequest["level"])-approvedLevel,payload=payload,image=yes&&kind=="vision"?ScreenImage():""});request=null;if(yes&&(kind=="dns"||kind=="settings")){bool ok=kind=="dns"?await Task.Run(FlushDns):OpenSettings(Str(currentRequest,"panel"));await current.Post("repair-result",new { key=Str(currentRequest,"key"),ok });}if(yes&&kind=="assist") { try{Process.Start(new ProcessStartInfo("ms-quick-assist:") { UseShellExecute=true }); } catch { MessageBox.Show(this,T("Mở Quick Assist bằng Win + Ctrl + Q hoặc cài ứng dụng từ Microsoft Store.","Press Win + Ctrl + Q or install Quick Assist from Microsoft Store.")); } }}UpdateControls();await Poll();}
/// <summary>
/// sharing is cleared before the request, so Poll sends no frames while the change is in flight. It
/// takes the new value only if the relay is unchanged. If turning sharing off fails, the whole
/// session ends before the error is rethrown.
/// </summary>
async Task ToggleSharing(){ Relay current=relay; if(current==null)return; bool next=!sharing; if(next&&MessageBox.Show(this,T("Chia sẻ toàn bộ màn hình chính với ","Share your entire primary screen with ")+requester+"?","RemoteFix Studio",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return; sharing=false; UpdateControls(); Exception error=null; try{await current.Post("share",new{enabled=next}); if(ReferenceEquals(current,relay))sharing=next;} catch(Exception ex){error=ex;} if(error!=null){if(!next)await EndSession();throw error;} UpdateControls(); }
/// <summary>
/// ipconfig is started from the system folder by full path. The result is true only if it exits
/// within 10 seconds with code 0, and a launch failure returns false.
/// </summary>
static bool FlushDns(){string ipconfig=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"ipconfig.exe");try{using(Process p=Process.Start(new ProcessStartInfo(ipconfig,"/flushdns"){UseShellExecute=false,CreateNoWindow=true}))return p.WaitForExit(10000)&&p.ExitCode==0;}catch(System.ComponentModel.Win32Exception){return false;}}
/// <summary>
/// Only the six mapped panel names open a settings page. Any other name returns false without
/// launching anything.
/// </summary>
static bool OpenSettings(string panel){var map=new Dictionary<string,string>{{"storage","storagesense"},{"network","network-status"},{"sound","sound"},{"printers","printers"},{"updates","windowsupdate"},{"startup","startupapps"}};string page;if(!map.TryGetValue(panel,out page))return false;try{Process.Start(new ProcessStartInfo("ms-settings:"+page){UseShellExecute=true});return true;}catch(System.ComponentModel.Win32Exception){return false;}}
/// <summary>
/// The longer side is scaled to at most 1024 pixels: 2560x1440 gives a ratio of 0.4 and a 1024x576
/// image, while smaller screens keep their size because the ratio is capped at 1. Math.Max keeps
/// both dimensions at least 1. The result is a Base64 JPEG.
/// </summary>
static string ScreenImage(){Rectangle b=Screen.PrimaryScreen.Bounds;double ratio=Math.Min(1,1024.0/Math.Max(b.Width,b.Height));using(Bitmap screen=new Bitmap(b.Width,b.Height))using(Graphics g=Graphics.FromImage(screen))using(Bitmap small=new Bitmap(Math.Max(1,(int)(b.Width*ratio)),Math.Max(1,(int)(b.Height*ratio))))using(MemoryStream s=new MemoryStream()){g.CopyFromScreen(b.Location,Point.Empty,b.Size);using(Graphics q=Graphics.FromImage(small)){q.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;q.DrawImage(screen,0,0,small.Width,small.Height);}small.Save(s,ImageFormat.Jpeg);return Convert.ToBase64String(s.ToArray());}}
/// <summary>
/// The polling flag drops ticks that fire while an earlier poll is still awaiting. Once the feed
/// passes 65000 characters, it keeps only the last 45000. An auto-approved diagnostic holds acting
/// so button clicks wait it out. A frame is sent only while sharing, active and requested by the
/// snapshot's screen flag. A failed frame stops sharing and tells the server after the main try.
/// SessionClosed ends the session locally. Other errors stop sharing but keep the session and show
/// the message in the state label.
/// </summary>
async Task Poll(){ Relay current=relay; if(current==null||polling)return; polling=true;bool stopSharing=false; try{Dictionary<string,object> snapshot=await current.Post("state",new{after});if(!ReferenceEquals(current,relay)){polling=false;return;} phase=Str(snapshot,"phase");requester=Str(snapshot,"name");request=snapshot["request"] as Dictionary<string,object>;Dictionary<string,object> profile=snapshot["profile"] as Dictionary<string,object>;approvedLevel=Convert.ToInt32(snapshot["stage"]);vip=profile!=null&&(bool)profile["vip_available"];wallet.Text=profile==null?T("Ví chưa liên kết.","Wallet unlinked."):Str(profile,"name")+" · "+Str(profile,"coins")+T(" xu"," coins");if(phase!="waiting")pwd="";foreach(object raw in (System.Collections.IEnumerable)snapshot["events"]){Dictionary<string,object> e=(Dictionary<string,object>)raw;feed.AppendText(Str(e,"who")+" › "+Str(e,"text")+Environment.NewLine);}if(feed.TextLength>65000)feed.Text=feed.Text.Substring(feed.TextLength-45000);after=Convert.ToInt32(snapshot["seq"]);UpdateControls();if(autoReport.Checked&&!acting&&request!=null&&Str(request,"kind")=="diagnostic"){acting=true;try{await Answer(true);}finally{acting=false;}} if(sharing&&phase=="active"&&(bool)snapshot["screen"])try{string frame=ScreenImage();if(sharing&&ReferenceEquals(current,relay))await current.Post("frame",new{image=frame});}catch{if(ReferenceEquals(current,relay)&&sharing){sharing=false;stopSharing=true;feed.AppendText(T("Đã dừng chia sẻ màn hình.","Screen sharing stopped.")+Environment.NewLine);UpdateControls();}}}catch(SessionClosed ex){if(ReferenceEquals(current,relay)){ResetSession();current.Dispose();feed.AppendText(ex.Message+Environment.NewLine);}}catch(Exception ex){if(ReferenceEquals(current,relay)){stopSharing=sharing;sharing=false;state.Text=T("Lỗi kết nối: ","Connection error: ")+ex.Message;}}if(stopSharing&&ReferenceEquals(current,relay))try{await current.Post("share",new{enabled=false});}catch{}polling=false; }
/// <summary>
/// TLS 1.2 is set for ServicePointManager-based connections before the form starts. STAThread is
/// required for Windows Forms and clipboard access.
/// </summary>
[STAThread] static void Main(){System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new Desktop());}
}
}
