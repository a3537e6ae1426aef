/*
 * Shows a game download and install window and drives it from command-line switches. Main picks a
 * mode: render installer wizard images, save a screenshot of the window, test trailer playback,
 * check the signed release manifest online, or stage the game with or without a window.
 * DownloadWindow starts Downloader.Prepare once it is shown, sends each Status report to the
 * progress bar and labels, and turns success, cancellation and failure into exit codes 0, 2 and 1.
 * LostTheme holds the shared colours, embedded resources and image scaling used by LostBackdrop's
 * rotating slideshow and by LostProgress, a painted bar limited to 0–100.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
namespace GarlaVio
{
public sealed class DownloadWindow:Form
{
 readonly LostBackdrop art;readonly Panel side;readonly Label eyebrow,title,description,text,stats,trust;
 readonly LostProgress bar;readonly Button cancel,watch,next;readonly LostVideo video;readonly System.Windows.Forms.Timer animation;
 readonly CancellationTokenSource cancellation=new CancellationTokenSource();readonly string language;
 /// <summary>
 /// Result stays 1 (failure) unless the Shown handler records another outcome, and finished is what
 /// lets FormClosing allow the window to close.
 /// </summary>
 public int Result=1;bool finished;int ticks;
 /// <summary>
 /// With preview true the window starts out finished, so it can close freely, and the Shown handler
 /// returns before any download starts.
 /// </summary>
 public DownloadWindow(string stage,string installed,string language,bool preview=false)
 {
  this.language=language;finished=preview;art=new LostBackdrop{Language=language};
  side=new Panel{BackColor=LostTheme.Ink};
  eyebrow=new Label();title=new Label();description=new Label();text=new Label();stats=new Label();trust=new Label();
  bar=new LostProgress();cancel=LostTheme.Button("Cancel",true);watch=LostTheme.Button("Watch trailer",false);next=LostTheme.Button("Next scene",false);
  video=new LostVideo{BackColor=Color.Black,Visible=false};animation=new System.Windows.Forms.Timer{Interval=500};
  Text="MineVik — "+(language=="arabic"?"تنزيل أحدث إصدار":language=="french"?"Téléchargement du jeu":"Downloading latest game");
  AutoScaleMode=AutoScaleMode.Dpi;BackColor=LostTheme.Ink;MinimumSize=new Size(800,550);ClientSize=new Size(960,600);MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;Icon=LostTheme.AppIcon();
  eyebrow.Text="MINEVIK / INSTALLATION";
  title.Text=Local("Preparing your\nnext adventure.","جارٍ تجهيز\nمغامرتك القادمة","Votre prochaine\naventure.");
  description.Text=Local("Downloading the latest trusted game release. Keep this window open until installation is complete.","تنزيل أحدث إصدار موثوق من اللعبة. اترك النافذة مفتوحة حتى يكتمل التثبيت.","Téléchargement de la dernière version vérifiée du jeu. Gardez cette fenêtre ouverte.");
  text.Text=Local("Verifying the signed game release...","جارٍ التحقق من توقيع إصدار اللعبة...","Vérification de la version signée du jeu...");
  stats.Text="0.00 / — GB";trust.Text=Local("Signed manifest + SHA-256 verification","التحقق من التوقيع وسلامة الملفات","Signature + vérification SHA-256");
  cancel.Text=Local("Cancel","إلغاء","Annuler");watch.Text=Local("Watch trailer","شاهد عرض LOST","Voir la bande-annonce");next.Text=Local("Next scene","الصورة التالية","Image suivante");
  foreach(Label l in new[]{eyebrow,title,description,text,stats,trust}){l.ForeColor=LostTheme.Muted;l.BackColor=LostTheme.Ink;l.Font=new Font("Segoe UI",10F);side.Controls.Add(l);if(language=="arabic"){l.RightToLeft=RightToLeft.Yes;l.TextAlign=ContentAlignment.TopRight;}}
  // stats is forced left-to-right, so its numbers and "GB" keep their order in the Arabic layout.
  eyebrow.ForeColor=LostTheme.Gold;eyebrow.Font=new Font("Segoe UI",9F,FontStyle.Bold);title.ForeColor=Color.FromArgb(245,236,220);title.Font=new Font("Segoe UI",language=="french"?22F:25F,FontStyle.Bold);text.ForeColor=LostTheme.Gold;text.Font=new Font("Segoe UI",9F);stats.ForeColor=Color.FromArgb(245,236,220);stats.Font=new Font("Segoe UI",12F,FontStyle.Bold);stats.RightToLeft=RightToLeft.No;trust.Font=new Font("Segoe UI",9F);
  side.Controls.Add(bar);side.Controls.Add(cancel);art.Controls.Add(video);art.Controls.Add(watch);art.Controls.Add(next);Controls.Add(art);Controls.Add(side);Layout+=(s,e)=>LayoutTheme();
  // Cancel only signals the token; the window stays open until Prepare notices it and the Shown
  // handler closes with Result 2.
  cancel.Click+=(s,e)=>{cancellation.Cancel();cancel.Enabled=false;};
  watch.Click+=(s,e)=>ToggleVideo();next.Click+=(s,e)=>{video.Stop();art.Scene=(art.Scene+1)%art.SceneCount;art.Invalidate();ResetWatchText();};
  // At a 500 ms interval, ticks%16 moves to the next scene every 8 seconds, but only while no
  // video is playing; video.Loop runs on every tick.
  animation.Tick+=(s,e)=>{video.Loop();ticks++;if(ticks%16==0&&!video.Playing){art.Scene=(art.Scene+1)%art.SceneCount;art.Invalidate();}};animation.Start();AcceptButton=watch;CancelButton=cancel;
  // A close request before the download ends becomes a cancellation and is refused, and the
  // handler calls Close again later. Progress is created on the UI thread, so Display runs there.
  // Any other exception is written to error.txt in the stage folder.
  FormClosing+=(s,e)=>{if(!finished){cancellation.Cancel();cancel.Enabled=false;e.Cancel=true;}};Shown+=async(s,e)=>{LostTheme.DarkTitle(this);if(preview)return;IProgress<Status> progress=new Progress<Status>(Display);try{await Downloader.Prepare(stage,installed,progress,cancellation.Token);Result=0;}catch(OperationCanceledException){Result=2;}catch(Exception ex){Directory.CreateDirectory(stage);File.WriteAllText(Path.Combine(stage,"error.txt"),ex.Message);Result=1;}finished=true;Close();};LayoutTheme();
 }
 /// <summary>
 /// Any language other than "arabic" or "french" gets English.
 /// </summary>
 string Local(string english,string arabic,string french)=>language=="arabic"?arabic:language=="french"?french:english;
 void ResetWatchText(){watch.Text=Local("Watch trailer","شاهد عرض LOST","Voir la bande-annonce");}
 /// <summary>
 /// The art pane takes 60% of the width. At 960x600, art is 576, side is 384, w = 384-56 = 328, and
 /// progressTop = max(250, 276) = 276.
 /// </summary>
 void LayoutTheme(){int artWidth=(int)(ClientSize.Width*.6);int sideWidth=ClientSize.Width-artWidth;int h=ClientSize.Height;art.SetBounds(0,0,artWidth,h);side.SetBounds(artWidth,0,sideWidth,h);int margin=28,w=Math.Max(220,sideWidth-margin*2),progressTop=Math.Max(250,(int)(h*.46));
  eyebrow.SetBounds(margin,32,w,24);title.SetBounds(margin,76,w,98);description.SetBounds(margin,184,w,66);text.SetBounds(margin,progressTop,w,42);bar.SetBounds(margin,progressTop+60,w,9);stats.SetBounds(margin,progressTop+88,w,46);trust.SetBounds(margin,progressTop+148,w,38);cancel.SetBounds(margin,h-62,w,40);
  // The video sits 4 px inside the frame LostBackdrop paints at (24,148), and its height uses the
  // same 16:9 and bottom-space limits. At art width 576 and height 600, that gives 520 x min(292,
  // 300) = 292.
  video.SetBounds(28,148,artWidth-56,Math.Max(100,Math.Min((artWidth-56)*9/16,h-300)));watch.SetBounds(28,h-56,204,34);next.SetBounds(244,h-56,Math.Min(160,artWidth-266),34);
 }
 /// <summary>
 /// A Total of 0 shows 0% and avoids dividing by zero. For the preview sample,
 /// 2410000000*100/7600000000 is about 31.7, and the cast truncates it to 31, shown as "2.41 / 7.60
 /// GB" and "31%".
 /// </summary>
 public void Display(Status progress){bar.Value=progress.Total==0?0:(int)Math.Min(100,progress.Done*100/progress.Total);text.Text=progress.Name;stats.Text=(progress.Done/1000000000.0).ToString("F2")+" / "+(progress.Total/1000000000.0).ToString("F2")+" GB\n"+bar.Value+"%";}
 /// <summary>
 /// Returns whether the video is now playing. If playback cannot start, the trust label shows a
 /// notice and the slideshow keeps going.
 /// </summary>
 public bool ToggleVideo(){if(video.Playing){video.Stop();ResetWatchText();return false;}bool started=video.Play();if(started)watch.Text=Local("Back to screenshots","العودة للصور","Retour aux images");else trust.Text=Local("Video unavailable — slideshow continues","تعذّر تشغيل الفيديو — يستمر عرض الصور","Vidéo indisponible — les images continuent");return started;}
 /// <summary>
 /// Read by the --media-test mode once playback has been tried.
 /// </summary>
 public string VideoMode=>video.Mode;
 /// <summary>
 /// DoEvents lets the shown window create and paint its controls before DrawToBitmap copies the
 /// whole form, frame included, to the given file.
 /// </summary>
 public void Preview(string path,int width,int height){ClientSize=new Size(width,height);Display(new Status{Name="pack/root.data",Done=2410000000,Total=7600000000});Show();Application.DoEvents();PerformLayout();using(Bitmap bitmap=new Bitmap(Width,Height)){DrawToBitmap(bitmap,new Rectangle(0,0,Width,Height));bitmap.Save(path);}}
 protected override void Dispose(bool disposing){if(disposing){animation.Dispose();video.Stop();cancellation.Dispose();}base.Dispose(disposing);}
}
public static class Program
{
 /// <summary>
 /// Exit codes are 0 for success, 1 for failure or bad arguments, and whatever
 /// DownloadWindow.Result holds for --stage.
 /// </summary>
 [STAThread]public static int Main(string[] args)
 {
  // Serves BouncyCastle from the embedded copy, before any of its types is used.
  LostSelfUpdate.Protocol.LoadCrypto();
  try
  {
   // --render-assets <dir> writes the installer wizard images.
   if(args.Length==2&&args[0]=="--render-assets"){LostTheme.RenderWizardAssets(args[1]);return 0;}
   if(args.Length>=3&&args[0]=="--preview")
   {
    Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
    // --preview <png> <language> [width height] uses both sizes only when both are given;
    // otherwise it uses 960x600.
    using(DownloadWindow preview=new DownloadWindow("","",args[2],true))preview.Preview(args[1],args.Length>=5?int.Parse(args[3]):960,args.Length>=5?int.Parse(args[4]):600);
    return 0;
   }
   if(args.Length==2&&args[0]=="--media-test")
   {
    Application.EnableVisualStyles();
    using(DownloadWindow window=new DownloadWindow("","","english",true))
    {
     System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=2000};
     window.Shown+=(s,e)=>{window.ToggleVideo();timer.Start();};
     timer.Tick+=(s,e)=>{timer.Stop();File.WriteAllText(args[1],window.VideoMode);window.Close();};
     Application.Run(window);timer.Dispose();
    }
    return 0;
   }
   if(args.Length==2&&args[0]=="--verify-online")
   {
    using(HttpClient client=Downloader.Client())
    {
     // Fetches the manifest and checks it against the embedded public key and minimum sequence.
     // Any failure falls into the catch below and returns 1.
     Release release=Integrity.Verify(Downloader.Manifest(client,CancellationToken.None).GetAwaiter().GetResult(),InstallerTrust.PublicKey,InstallerTrust.MinimumSequence,false);
     // Writes a JSON summary with version, sequence, file count and trusted=true.
     File.WriteAllText(args[1],Integrity.Json().Serialize(new{version=release.Id,sequence=release.Sequence,files=release.Files.Count,trusted=true}));
    }
    return 0;
   }
   // --stage-silent stages with no window. The Progress has no handler, so reports are dropped.
   if(args.Length>=3&&args[0]=="--stage-silent"){Downloader.Prepare(args[1],args[2],new Progress<Status>(),CancellationToken.None).GetAwaiter().GetResult();return 0;}
   // Any other argument list must be exactly "--stage <stage> <installed> <language>".
   if(args.Length!=4||args[0]!="--stage")return 1;
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);using(DownloadWindow window=new DownloadWindow(args[1],args[2],args[3])){Application.Run(window);return window.Result;}
  }
  catch(Exception ex){if(args.Length>=2&&(args[0]=="--stage"||args[0]=="--stage-silent")){Directory.CreateDirectory(args[1]);File.WriteAllText(Path.Combine(args[1],"error.txt"),ex.Message);}return 1;}
 }
}
public static class LostTheme
{
 public static readonly Color Ink=Color.FromArgb(15,13,16),Gold=Color.FromArgb(220,179,104),Muted=Color.FromArgb(178,168,155);
 [DllImport("dwmapi.dll",PreserveSig=true)]static extern int DwmSetWindowAttribute(IntPtr window,int attribute,ref int value,int size);
 /// <summary>
 /// Resource names get the "lost." prefix, and the result is null when no such resource exists.
 /// </summary>
 public static Stream Resource(string name)=>System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("lost."+name);
 /// <summary>
 /// A missing resource becomes a 1x1 bitmap, which Cover skips because its width is under 2. The
 /// copy into a new Bitmap lets the stream and the decoded image be disposed.
 /// </summary>
 public static Image Picture(string name){using(Stream stream=Resource(name)){if(stream==null)return new Bitmap(1,1);using(Image decoded=Image.FromStream(stream))return new Bitmap(decoded);}}
 public static Icon AppIcon(){using(Stream stream=Resource("icon"))return stream==null?null:new Icon(stream);}
 /// <summary>
 /// Fills the target by scaling up to the larger ratio and cropping the overflow evenly. With
 /// capture, the top 8% of the source is left out. For example, 1920x1080 into 576x600 gives scale
 /// 0.5556, a source of 1036.8x1080, and an x offset of 441.6.
 /// </summary>
 public static void Cover(Graphics g,Image image,Rectangle target,bool capture){if(image.Width<2||target.Width<1||target.Height<1)return;float topBar=capture?image.Height*.08f:0,sourceHeight=image.Height-topBar;float scale=Math.Max(target.Width/(float)image.Width,target.Height/sourceHeight);float width=target.Width/scale,height=target.Height/scale;g.DrawImage(image,target,new RectangleF((image.Width-width)/2,topBar+(sourceHeight-height)/2,width,height),GraphicsUnit.Pixel);}
 /// <summary>
 /// Scales by the smaller ratio, so the whole image fits centred, leaving bands on the sides that
 /// do not fill.
 /// </summary>
 public static void Contain(Graphics g,Image image,Rectangle target){float scale=Math.Min(target.Width/(float)image.Width,target.Height/(float)image.Height);float w=image.Width*scale,h=image.Height*scale;g.DrawImage(image,target.X+(target.Width-w)/2,target.Y+(target.Height-h)/2,w,h);}
 /// <summary>
 /// Primary buttons get the red background, and the others a near-black one.
 /// </summary>
 public static Button Button(string text,bool primary){Button button=new Button{Text=text,FlatStyle=FlatStyle.Flat,Cursor=Cursors.Hand,BackColor=primary?Color.FromArgb(125,46,29):Color.FromArgb(31,24,23),ForeColor=Gold,Font=new Font("Segoe UI",10F,FontStyle.Bold),Height=40,UseVisualStyleBackColor=false};button.FlatAppearance.BorderColor=Color.FromArgb(132,102,58);button.FlatAppearance.MouseOverBackColor=Color.FromArgb(91,49,32);button.FlatAppearance.MouseDownBackColor=Color.FromArgb(113,60,37);return button;}
 /// <summary>
 /// Asks DWM to set attribute 20 to 1 on this window. The return code is ignored and exceptions are
 /// swallowed, so a failure leaves the title bar as it is.
 /// </summary>
 public static void DarkTitle(Form form){try{int value=1;DwmSetWindowAttribute(form.Handle,20,ref value,4);}catch{}}
 /// <summary>
 /// Writes a 994x720 background with the hero image fitted on Ink, and a 328x628 side panel. The
 /// panel is the hero cropped to fill, darkened top to bottom by the 90° gradient, then overlaid
 /// with the hero, the logo and a gold caption.
 /// </summary>
 public static void RenderWizardAssets(string directory){Directory.CreateDirectory(directory);using(Image hero=Picture("hero"))using(Image logo=Picture("logo")){using(Bitmap bg=new Bitmap(994,720)){using(Graphics g=Graphics.FromImage(bg)){g.Clear(Ink);Contain(g,hero,new Rectangle(0,0,bg.Width,bg.Height));bg.Save(Path.Combine(directory,"wizard-background.png"));}}using(Bitmap side=new Bitmap(328,628)){using(Graphics g=Graphics.FromImage(side)){Cover(g,hero,new Rectangle(0,0,side.Width,side.Height),false);using(var shade=new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0,0,328,628),Color.FromArgb(10,10,8,10),Color.FromArgb(250,10,8,10),90))g.FillRectangle(shade,0,0,328,628);Contain(g,hero,new Rectangle(8,145,312,176));g.DrawImage(logo,20,405,288,120);using(Font font=new Font("Segoe UI",11F,FontStyle.Bold))using(SolidBrush gold=new SolidBrush(Gold))g.DrawString("ENTER THE LOST WORLD",font,gold,44,555);side.Save(Path.Combine(directory,"wizard-side.png"));}}}}
}
public sealed class LostBackdrop:Control
{
 /// <summary>
 /// All five scenes and the logo load when the control is built. A missing one is a 1x1 bitmap,
 /// which Cover skips.
 /// </summary>
 readonly Image[] images={LostTheme.Picture("hero"),LostTheme.Picture("scene2"),LostTheme.Picture("scene3"),LostTheme.Picture("scene4"),LostTheme.Picture("scene5")};readonly Image logo=LostTheme.Picture("logo");public int Scene=0;
 public int SceneCount=>images.Length;
 public string Language="english";
 public LostBackdrop(){DoubleBuffered=true;}
 /// <summary>
 /// Each caption array has one entry per image, in the same order. Scene%images.Length keeps the
 /// index in range however far Scene has counted.
 /// </summary>
 string Caption(){string[] english={"Legends awaken.","Face the dragon.","The frozen realm.","Beyond the throne.","Return to LOST."};string[] arabic={"تستيقظ الأساطير","واجه التنين","مملكة الجليد","ما وراء العرش","عُد إلى عالم LOST"};string[] french={"Les légendes s'éveillent.","Face au dragon.","Le royaume gelé.","Au-delà du trône.","Retour dans LOST."};return Language=="arabic"?arabic[Scene%images.Length]:Language=="french"?french[Scene%images.Length]:english[Scene%images.Length];}
 /// <summary>
 /// Paints in layers: the scene cropped to fill, a dark gradient over it, then a framed 16:9 screen
 /// showing the whole scene. The video control covers this screen when it plays.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){var g=e.Graphics;g.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;LostTheme.Cover(g,images[Scene%images.Length],ClientRectangle,false);using(var shade=new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle,Color.FromArgb(185,8,6,8),Color.FromArgb(250,8,6,8),90))g.FillRectangle(shade,ClientRectangle);Rectangle screen=new Rectangle(24,148,Width-48,Math.Max(100,Math.Min((Width-48)*9/16,Height-295)));using(var brush=new SolidBrush(Color.FromArgb(10,8,10)))g.FillRectangle(brush,screen);LostTheme.Contain(g,images[Scene%images.Length],screen);using(var pen=new Pen(Color.FromArgb(144,108,55)))g.DrawRectangle(pen,screen);
  // The logo keeps its 240:100 ratio when the control is narrower than 296 px. The counter shows
  // Scene+1, so the first scene reads "1 / 5".
  g.DrawImage(logo,28,26,Math.Min(240,Width-56),Math.Min(100,(Width-56)*100/240));using(Font small=new Font("Segoe UI",9F,FontStyle.Bold),large=new Font("Segoe UI",24F,FontStyle.Bold))using(SolidBrush gold=new SolidBrush(LostTheme.Gold),text=new SolidBrush(Color.FromArgb(244,235,221))){g.DrawString("LOST / ART COLLECTION  "+(Scene+1)+" / "+SceneCount,small,gold,30,Height-126);using(StringFormat format=new StringFormat{FormatFlags=Language=="arabic"?StringFormatFlags.DirectionRightToLeft:0})g.DrawString(Caption(),large,text,new RectangleF(26,Height-108,Width-52,42),format);}
 }
 protected override void Dispose(bool disposing){if(disposing){foreach(var image in images)image.Dispose();logo.Dispose();}base.Dispose(disposing);}
}
public sealed class LostProgress:Control
{
 /// <summary>
 /// Values outside the range are limited, so 130 becomes 100 and -5 becomes 0, and every set
 /// repaints the bar.
 /// </summary>
 int value;public int Value{get{return value;}set{this.value=Math.Max(0,Math.Min(100,value));Invalidate();}}
 public LostProgress(){DoubleBuffered=true;}
 /// <summary>
 /// The fill is Width*value/100 wide but at least 1 px when value is above 0, so even 1% shows. The
 /// border is drawn last, over the fill.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){e.Graphics.Clear(Color.FromArgb(42,32,29));if(value>0)using(var brush=new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle,Color.FromArgb(132,39,28),LostTheme.Gold,0f)){e.Graphics.FillRectangle(brush,0,0,Math.Max(1,Width*value/100),Height);}using(var pen=new Pen(Color.FromArgb(98,74,43)))e.Graphics.DrawRectangle(pen,0,0,Width-1,Height-1);}
}
}
