/*
 * Custom-painted cards, a verdict band and synthesised sounds for tutor feedback. TutorUnitButton
 * draws a rounded card with a numbered badge, a title and a detail line, and fades its background
 * on hover through a MotionValue. TutorResultBand shows a green or red verdict and announces
 * changed text to accessibility clients. TutorFeedbackSignals builds short WAV tones in memory,
 * caches one player per kind and checks an on/off preference file before each play.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
namespace Drasaza;
/// <summary>
/// Number, Detail and Complete are read only in OnPaint, so changing them does not repaint the card
/// by itself.
/// </summary>
internal sealed class TutorUnitButton:Button{internal int Number;internal string Detail="";internal bool Complete;readonly MotionValue hover;internal TutorUnitButton(){hover=new MotionValue(this,0);SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);Cursor=Cursors.Hand;FlatStyle=FlatStyle.Flat;TabStop=true;}
 protected override void OnMouseEnter(EventArgs e){hover.Set(1,260);base.OnMouseEnter(e);}protected override void OnMouseLeave(EventArgs e){hover.Set(0,260);base.OnMouseLeave(e);}
 /// <summary>
 /// Clearing with the parent's background makes the corners outside the rounded rectangle match the
 /// container. The fill blends from Surface to Hover by the animated hover value. Focus makes the
 /// border blue and 2 pixels wide.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){var g=e.Graphics;g.Clear(Parent==null?Ui.Paper:Parent.BackColor);g.SmoothingMode=SmoothingMode.AntiAlias;var r=new Rectangle(1,1,Width-3,Height-3);using(var path=Ui.Rounded(r,12)){using var brush=new SolidBrush(UiMotion.Blend(Ui.Surface,Ui.Hover,hover.Value));g.FillPath(brush,path);using var border=new Pen(Focused?Ui.Blue:Ui.Line,Focused?2:1);g.DrawPath(border,path);}
 // The badge shows a check mark when Complete is set, and otherwise Number padded to two digits,
 // so 7 becomes 07. The badge text is black on dark themes and white otherwise.
 using(var fill=new SolidBrush(Complete?Ui.Green:Ui.Blue))g.FillEllipse(fill,16,27,38,38);using(var font=Ui.Font(12,FontStyle.Bold))TextRenderer.DrawText(g,Complete?"✓":Number.ToString("00"),font,new Rectangle(16,27,38,38),Ui.IsDark?Color.Black:Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
 using(var font=Ui.Font(12,FontStyle.Bold))TextRenderer.DrawText(g,Text,font,new Rectangle(68,16,Width-100,38),Ui.Ink,TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak);using(var font=Ui.Font(10))TextRenderer.DrawText(g,Detail,font,new Rectangle(68,58,Width-90,Height-62),Ui.Muted,TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak);}
}
internal sealed class TutorResultBand:Control{string heading="",detail="";bool good;internal TutorResultBand(){Height=84;SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);AccessibleRole=AccessibleRole.Alert;}
 /// <summary>
 /// An accessibility alert is raised only when the heading or the body changed and a window handle
 /// exists. Rebinding the same text repaints without a repeat announcement, and changing only the
 /// correct flag never triggers one.
 /// </summary>
 internal void Bind(string title,string body,bool correct){bool changed=heading!=title||detail!=body;heading=title;detail=body;good=correct;AccessibleName=title+". "+body;Invalidate();if(changed&&IsHandleCreated)AccessibilityNotifyClients(AccessibleEvents.SystemAlert,-1);}
 /// <summary>
 /// The colour tint uses alpha 36 on dark themes and 20 on light ones, over the surface colour. A
 /// correct result draws a tick inside the circle; otherwise it draws a vertical stroke with a
 /// short segment below it.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){var g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;var color=good?Ui.Green:Ui.Red;using(var background=new SolidBrush(Ui.Surface))g.FillRectangle(background,ClientRectangle);using(var tint=new SolidBrush(Color.FromArgb(Ui.IsDark?36:20,color)))g.FillRectangle(tint,ClientRectangle);using(var bar=new SolidBrush(color))g.FillRectangle(bar,0,0,5,Height);using(var icon=new Pen(color,3)){g.DrawEllipse(icon,20,23,32,32);if(good)g.DrawLines(icon,new[]{new Point(28,39),new Point(34,45),new Point(45,33)});else{g.DrawLine(icon,36,31,36,41);g.DrawLine(icon,36,46,36,48);}}using(var title=Ui.Font(16,FontStyle.Bold))TextRenderer.DrawText(g,heading,title,new Rectangle(68,10,Width-86,30),color,TextFormatFlags.NoPrefix);using(var body=Ui.Font(10.5f))TextRenderer.DrawText(g,detail,body,new Rectangle(68,42,Width-86,38),Ui.Ink,TextFormatFlags.NoPrefix|TextFormatFlags.WordBreak);}
}
internal static class TutorFeedbackSignals {
 static readonly System.Collections.Generic.Dictionary<string,System.Media.SoundPlayer> players=new System.Collections.Generic.Dictionary<string,System.Media.SoundPlayer>();
 /// <summary>
 /// The path is recomputed on each use. It uses the directory named by DRASAZA_DATA_DIR when that
 /// variable is set and not blank, and otherwise an application folder under local application
 /// data.
 /// </summary>
 static string Preference=>Path.Combine(Environment.GetEnvironmentVariable("DRASAZA_DATA_DIR") is string directory&&!string.IsNullOrWhiteSpace(directory)?directory:Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Drasaza"),"tutor-sound.txt");
 /// <summary>
 /// Anything other than "off" after trimming counts as enabled. Any read failure, such as a missing
 /// file, also counts as enabled.
 /// </summary>
 internal static bool Enabled{get{try{return File.ReadAllText(Preference).Trim()!="off";}catch{return true;}}}
 /// <summary>
 /// Returns false instead of throwing when the directory or the file cannot be written.
 /// </summary>
 internal static bool SetEnabled(bool value){try{Directory.CreateDirectory(Path.GetDirectoryName(Preference));File.WriteAllText(Preference,value?"on":"off");return true;}catch{return false;}}
 /// <summary>
 /// Builds a mono 16-bit PCM WAV at 22050 samples per second, with one note per step of 2205
 /// samples. For the three-note complete chime this gives 6615 samples, a 13230-byte data chunk and
 /// a RIFF size of 13266. Each note ramps up over about 176 samples and down over its last 441, and
 /// peaks at 0.12 of full scale, about 3932.
 /// </summary>
 internal static byte[] Wave(bool good,bool complete){int rate=22050;var notes=complete?new[]{523.25,659.25,783.99}:good?new[]{587.33,783.99}:new[]{329.63,261.63};int step=rate/10;int samples=step*notes.Length;using var memory=new MemoryStream();using var writer=new BinaryWriter(memory);writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));writer.Write(36+samples*2);writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));writer.Write(16);writer.Write((short)1);writer.Write((short)1);writer.Write(rate);writer.Write(rate*2);writer.Write((short)2);writer.Write((short)16);writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));writer.Write(samples*2);for(int i=0;i<samples;i++){int local=i%step;double envelope=Math.Min(1,Math.Min(local/(rate*0.008),(step-local)/(rate*0.02)));writer.Write((short)(Math.Sin(2*Math.PI*notes[i/step]*local/rate)*32767*0.12*envelope));}return memory.ToArray();}
 /// <summary>
 /// Each kind is synthesised and loaded once, then reused from the dictionary. The preference file
 /// is reread on every call, and any exception while building or playing is swallowed.
 /// </summary>
 internal static void Play(bool good,bool complete){if(!Enabled)return;try{string key=complete?"complete":good?"good":"retry";System.Media.SoundPlayer player;if(!players.TryGetValue(key,out player)){player=new System.Media.SoundPlayer(new MemoryStream(Wave(good,complete)));player.Load();players[key]=player;}player.Play();}catch{}}
}
