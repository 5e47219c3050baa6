/*
 * Owner-drawn WinForms controls for the launcher window: a button, a card panel, an artwork
 * banner, a server list and a drop-down. Sizes, radii and offsets are multiplied by a UiScale
 * factor that defaults to 1 and is set by the caller. Rounded gradient shapes and text go through
 * PremiumGraphics helpers, inside a PaintScope on the event's Graphics. Background painting is
 * handed to PremiumGraphics.ParentBackground together with the control's own base paint methods.
 * Mouse and selection changes only update fields and invalidate, so the look is worked out again
 * on the next paint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ForeverLauncher
{
internal sealed class LauncherButton : Button{
    /// <summary>
    /// Set by the mouse overrides and read only in OnPaint; leaving the control clears both, so a
    /// press dragged outside is no longer drawn pressed.
    /// </summary>
    private bool hovered, pressed;
    /// <summary>
    /// Primary or Selected makes the button active, with a blue face and white text; Navigation
    /// adds an icon with left-aligned text and a flat face unless selected or hovered.
    /// </summary>
    public bool Primary{get;set;}public bool Navigation{get;set;}public bool Selected{get;set;}
    public string IconName{get;set;}public float UiScale{get;set;}
    public LauncherButton(){UiScale=1;SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
        // Opaque is cleared so the background pass still runs before OnPaint.
        SetStyle(ControlStyles.Opaque,false);}
    protected override void OnMouseEnter(EventArgs e){hovered=true;Invalidate();base.OnMouseEnter(e);}
    protected override void OnMouseLeave(EventArgs e){hovered=pressed=false;Invalidate();base.OnMouseLeave(e);}
    protected override void OnMouseDown(MouseEventArgs e){pressed=true;Invalidate();base.OnMouseDown(e);}
    protected override void OnMouseUp(MouseEventArgs e){pressed=false;Invalidate();base.OnMouseUp(e);}
    protected override void OnEnabledChanged(EventArgs e){Invalidate();base.OnEnabledChanged(e);}
    protected override void OnPaintBackground(PaintEventArgs e){PremiumGraphics.ParentBackground(this,e,InvokePaintBackground,InvokePaint);}
    protected override void OnPaint(PaintEventArgs e){
        // Very small sizes skip painting; at Width 5 the face rectangle would be only 2 px wide.
        if(Width<6||Height<7)return;
        using(var paint=new PremiumGraphics.PaintScope(e.Graphics)){
        Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;
        float scale=UiScale;
        bool active=Primary||Selected;
        Color fore=!Enabled?Color.FromArgb(145,155,169):active?Color.White:Color.FromArgb(49,67,91);
        // The face is inset 1 px and loses 3 px of width and 4 px of height, leaving room for the
        // shadow drawn 2 px lower; a 100x30 button gets a 97x26 face at (1,1).
        var r=new RectangleF(1,1,Width-3,Height-4);
        // Navigation buttons stay flat until selected or hovered; every other button always gets
        // shadow, face and highlight.
        if(!Navigation||Selected||hovered){
            using(var shadow=PremiumGraphics.Round(new RectangleF(r.X,r.Y+2,r.Width,r.Height),7*scale))using(Brush b=new SolidBrush(Color.FromArgb(
                active?30:14,26,49,80)))g.FillPath(b,shadow);
            // Disabled wins over everything, then active versus plain; within each, pressed is
            // checked before hovered.
            Color top=!Enabled?Color.FromArgb(238,241,245):active?(pressed?Color.FromArgb(18,80,174):hovered?Color.FromArgb(48,129,236):Color.FromArgb(39,119,223)):(pressed?Color.FromArgb(229,235,243):hovered?Color.White:Color.FromArgb(255,255,255));
            Color bottom=!Enabled?Color.FromArgb(231,235,240):active?Color.FromArgb(15,80,172):Color.FromArgb(239,243,248);
            using(var path=PremiumGraphics.Round(r,7*scale))using(var brush=new LinearGradientBrush(r,top,bottom,90F))using(var pen=new Pen(!Enabled?Color.FromArgb(213,220,229):active?Color.FromArgb(12,76,171):Color.FromArgb(202,212,226))){
                g.FillPath(brush,path);g.DrawPath(pen,path);
            }
            // A 1 px inner highlight, faint on active buttons (alpha 60) and strong on light ones
            // (alpha 220).
            using(var gloss=PremiumGraphics.Round(new RectangleF(r.X+1,r.Y+1,r.Width-2,r.Height-2),6*scale))
            using(var light=new Pen(Color.FromArgb(active?60:220,255,255,255)))g.DrawPath(light,gloss);
        }
        // A button named show-password is drawn as an eye instead of text: two half-ellipse arcs
        // plus a 4-unit pupil centred in the control, then it returns early.
        if(Name=="show-password"){
            RectangleF eye=new RectangleF((Width-18*scale)/2,(Height-10*scale)/2,18*scale,10*scale);
            using(var pen=new Pen(fore,1.2F*scale)){g.DrawArc(pen,eye,0,180);g.DrawArc(pen,eye,180,180);
                g.DrawEllipse(pen,Width/2F-2*scale,Height/2F-2*scale,4*scale,4*scale);}
            if(Focused&&ShowFocusCues)ControlPaint.DrawFocusRectangle(g,Rectangle.Inflate(ClientRectangle,-4,-4));
            return;
        }
        // Text is inset 9 scaled px sideways and 2 px vertically; at scale 1.5 a navigation button
        // draws its icon at x 21 to 51 and moves text to x 67, with width Width-67-12.
        var bounds=Rectangle.Inflate(ClientRectangle,(int)(-9*scale),-2);
        var flags=TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|
            TextFormatFlags.VerticalCenter;
        if(Navigation){
            PremiumGraphics.Icon(g,IconName,new RectangleF(14*scale,(Height-20*scale)/2,20*scale,20*scale),fore);
            bounds.X=(int)(45*scale);bounds.Width=Width-bounds.X-(int)(8*scale);
        }else flags|=TextFormatFlags.HorizontalCenter;
        PremiumGraphics.DrawText(g,Text,Font,bounds,fore,flags);
        if(Focused&&ShowFocusCues)ControlPaint.DrawFocusRectangle(g,Rectangle.Inflate(ClientRectangle,-5,-5),fore,BackColor);
        }
    }
}

/// <summary>
/// Shadow offsets a 3 px lower shadow and shortens the face, Chrome darkens the gradient bottom,
/// and Active draws a thicker blue border.
/// </summary>
internal class PremiumPanel:Panel{
    public bool Shadow{get;set;}public float UiScale{get;set;}public bool Chrome{get;set;}public bool Active{get;set;}
    public PremiumPanel(){UiScale=1;Shadow=true;BackColor=Color.Transparent;
        SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);}
    protected override void OnPaintBackground(PaintEventArgs e){PremiumGraphics.ParentBackground(this,e,InvokePaintBackground,InvokePaint);}
    protected override void OnPaint(PaintEventArgs e){
        using(var paint=new PremiumGraphics.PaintScope(e.Graphics)){
        // With Shadow the face loses 5 px of height instead of 3, so the shadow shows below it.
        Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;var r=new RectangleF(1,1,Width-3,Height-(Shadow?5:3));
        if(r.Width<1||r.Height<1)return;
        if(Shadow)using(var shadow=PremiumGraphics.Round(new RectangleF(r.X,r.Y+3,r.Width,r.Height),9F*UiScale))
        using(Brush b=new SolidBrush(Color.FromArgb(15,31,54,86)))g.FillPath(b,shadow);
        using(var path=PremiumGraphics.Round(r,9F*UiScale))using(var brush=new LinearGradientBrush(r,Color.White,Chrome?Color.FromArgb(233,239,246):Color.FromArgb(251,252,254),90F))
        using(var pen=new Pen(Active?Color.FromArgb(23,102,217):Color.FromArgb(211,220,232),Active?1.5F:1))
        {g.FillPath(brush,path);g.DrawPath(pen,path);}
        }base.OnPaint(e);
    }
}

internal sealed class PremiumHero:Panel{
    /// <summary>
    /// The hero owns this image: Dispose releases it and sets the property to null.
    /// </summary>
    public Image Artwork{get;set;}
    public float UiScale{get;set;}
    public PremiumHero(){UiScale=1;BackColor=Color.Transparent;
        SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);}
    protected override void OnPaintBackground(PaintEventArgs e){PremiumGraphics.ParentBackground(this,e,InvokePaintBackground,InvokePaint);}
    protected override void OnPaint(PaintEventArgs e){
        if(Width<4||Height<6)return;
        using(var paint=new PremiumGraphics.PaintScope(e.Graphics)){
        Graphics g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;g.InterpolationMode=InterpolationMode.HighQualityBicubic;
        var r=new RectangleF(1,1,Width-3,Height-5);
        using(var shadow=PremiumGraphics.Round(new RectangleF(r.X,r.Y+3,r.Width,r.Height),10*UiScale))using(Brush b=new SolidBrush(Color.FromArgb(30,21,44,71)))g.FillPath(b,shadow);
        // Artwork and both overlays are clipped to the rounded path; the border is drawn after
        // that inner scope ends.
        using(var path=PremiumGraphics.Round(r,10*UiScale)){
            using(var clip=new PremiumGraphics.PaintScope(g)){
                g.SetClip(path,CombineMode.Intersect);
                if(Artwork!=null){
                    // Cover fit: the larger ratio fills both dimensions and the clip crops the
                    // overflow; a 300x150 face with a 600x200 image picks 0.75, drawing 450x150 at
                    // x offset -75.
                    float scale=Math.Max(r.Width/Artwork.Width,r.Height/Artwork.Height);
                    float w=Artwork.Width*scale,h=Artwork.Height*scale;
                    g.DrawImage(Artwork,r.X+(r.Width-w)/2,r.Y+(r.Height-h)/2,w,h);
                }else using(Brush b=new LinearGradientBrush(r,Color.FromArgb(35,85,132),Color.FromArgb(9,28,51),20))g.FillRectangle(b,r);
                // InterpolationColors replaces the constructor's two colours: alpha 225 at the
                // left edge, 120 at 48% and 0 at the right, darkening the side where text usually
                // sits.
                using(Brush b=new LinearGradientBrush(r,Color.FromArgb(210,7,26,47),Color.FromArgb(0,7,26,47),0F)){
                    ((LinearGradientBrush)b).InterpolationColors=new ColorBlend{
                        Positions=new float[]{0,.48F,1},
                        Colors=new Color[]{Color.FromArgb(225,7,26,47),Color.FromArgb(120,7,26,47),
                            Color.FromArgb(0,7,26,47)}};
                    g.FillRectangle(b,r);}
                // A vertical shade from clear at the top to alpha 120 at the bottom.
                using(Brush b=new LinearGradientBrush(r,Color.FromArgb(0,9,27,47),Color.FromArgb(120,9,27,47),90F))
                    g.FillRectangle(b,r);
            }
            using(var border=new Pen(Color.FromArgb(103,139,178)))g.DrawPath(border,path);
        }
        }base.OnPaint(e);
    }
    protected override void Dispose(bool disposing){
        if(disposing&&Artwork!=null){Artwork.Dispose();Artwork=null;}
        base.Dispose(disposing);
    }
}

internal sealed class PremiumServerList:ListView{
    /// <summary>
    /// A 1 px wide image list whose height sets the row height in Details view, which is how rows
    /// get 76 px tall.
    /// </summary>
    public float UiScale{get;set;}private ImageList spacing=new ImageList();
    public PremiumServerList(){UiScale=1;OwnerDraw=true;View=View.Details;HeaderStyle=ColumnHeaderStyle.None;BorderStyle=BorderStyle.None;
        FullRowSelect=true;HideSelection=false;MultiSelect=false;BackColor=Color.FromArgb(243,246,250);spacing.ImageSize=new Size(1,76);SmallImageList=spacing;
        DoubleBuffered=true;
    }
    /// <summary>
    /// Row height follows the scale but is capped at 256; scale 1.25 gives 95, and scale 4 would
    /// give 304, capped to 256.
    /// </summary>
    public void SetScale(float scale){UiScale=scale;spacing.ImageSize=new Size(1,Math.Min(256,(int)(76*scale)));Invalidate();}
    /// <summary>
    /// Header and sub-item drawing are left empty so OnDrawItem paints the whole row as one card.
    /// </summary>
    protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e){}
    protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e){}
    protected override void OnDrawItem(DrawListViewItemEventArgs e){
        if(ClientSize.Width<4||e.Bounds.Height<10)return;
        using(var paint=new PremiumGraphics.PaintScope(e.Graphics)){
        // Items whose Tag is not a ServerCard are left blank.
        var card=e.Item.Tag as ServerCard;if(card==null)return;
        var g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;
        float scale=UiScale;
        // Each card spans the full client width whatever the columns are, 2 px below the row top
        // and ending 7 px above the next row.
        var r=new RectangleF(1,e.Bounds.Top+2,ClientSize.Width-3,e.Bounds.Height-9);
        bool selected=e.Item.Selected;
        using(var path=PremiumGraphics.Round(r,7*scale))
        using(var brush=new LinearGradientBrush(r,Color.White,selected?Color.FromArgb(231,241,255):Color.FromArgb(251,252,254),90F))
        using(var pen=new Pen(selected?Color.FromArgb(61,133,229):Color.FromArgb(211,220,232))){
            g.FillPath(brush,path);g.DrawPath(pen,path);
        }
        Color titleColor=Color.FromArgb(29,49,74),subColor=Color.FromArgb(111,127,147),online=Color.FromArgb(23,102,217);
        PremiumGraphics.Icon(g,"Servers",new RectangleF(15*scale,r.Y+20*scale,23*scale,23*scale),card.Online?online:subColor);
        // The left text column starts at 52 scaled px; the right column is 116 scaled px wide and
        // ends 16 px inside the card edge.
        int right=(int)(r.Right-16*scale),left=(int)(52*scale),top=(int)(r.Y+10*scale);
        // Fonts are built per item at fixed point sizes and disposed after drawing; the title
        // width never drops below 60 px.
        using(var title=new Font(Font.FontFamily,10,FontStyle.Bold))
            PremiumGraphics.DrawText(g,e.Item.Text,title,new Rectangle(left,top,Math.Max(60,right-left-(int)(122*scale)),(int)(23*scale)),titleColor,
            TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine);
        // Sub-item 2 holds the map and sub-item 1 the player count; missing entries fall back to
        // "Map not reported" and "0".
        string map=e.Item.SubItems.Count>2?e.Item.SubItems[2].Text:"";
        PremiumGraphics.DrawText(g,String.IsNullOrEmpty(map)?"Map not reported":map,Font,new Rectangle(left,top+(int)(24*scale),
            Math.Max(60,right-left-(int)(110*scale)),(int)(23*scale)),subColor,
            TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine);
        // The status reads EVENT · ONLINE or ONLINE for online cards and OFFLINE otherwise, green
        // only when online.
        string status=card.Online?(card.Event?"EVENT · ONLINE":"ONLINE"):"OFFLINE";
        using(var statusFont=new Font(Font.FontFamily,8,FontStyle.Bold))
            PremiumGraphics.DrawText(g,status,statusFont,new Rectangle(right-(int)(116*scale),top,(int)(116*scale),(int)(22*scale)),
            card.Online?Color.FromArgb(33,135,96):subColor,TextFormatFlags.NoPrefix|TextFormatFlags.Right|TextFormatFlags.SingleLine);
        string players=e.Item.SubItems.Count>1?e.Item.SubItems[1].Text:"0";
        PremiumGraphics.DrawText(g,players+" players",Font,new Rectangle(right-(int)(116*scale),top+(int)(24*scale),(int)(116*scale),(int)(23*scale)),
            titleColor,TextFormatFlags.NoPrefix|TextFormatFlags.Right|TextFormatFlags.SingleLine);
        if(e.Item.Focused&&Focused)ControlPaint.DrawFocusRectangle(g,Rectangle.Inflate(Rectangle.Round(r),-4,-4));
        }
    }
    protected override void Dispose(bool disposing){if(disposing)spacing.Dispose();base.Dispose(disposing);}
}

internal sealed class PremiumCombo:ComboBox{
    public float UiScale{get;set;}
    public PremiumCombo(){UiScale=1;SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
        // Only the closed box is painted in OnPaint; DropDownList keeps the text read-only, so the
        // face only ever shows SelectedItem.
        DropDownStyle=ComboBoxStyle.DropDownList;DrawMode=DrawMode.OwnerDrawFixed;}
    /// <summary>
    /// Repaints after the base handler so the face shows the newly selected text.
    /// </summary>
    protected override void OnSelectedIndexChanged(EventArgs e){base.OnSelectedIndexChanged(e);Invalidate();}
    protected override void OnPaintBackground(PaintEventArgs e){PremiumGraphics.ParentBackground(this,e,InvokePaintBackground,InvokePaint);}
    protected override void OnPaint(PaintEventArgs e){
        if(ClientSize.Width<2||ClientSize.Height<2)return;
        using(var paint=new PremiumGraphics.PaintScope(e.Graphics)){
        var g=e.Graphics;
        g.SmoothingMode=SmoothingMode.AntiAlias;
        float scale=UiScale;
        var rect=new RectangleF(0,0,ClientSize.Width-1,ClientSize.Height-1);
        using(var path=PremiumGraphics.Round(rect,5F*scale))
        using(var brush=new LinearGradientBrush(rect,Color.White,Color.FromArgb(247,250,254),90F))
        using(var pen=new Pen(Color.FromArgb(202,214,230))){g.FillPath(brush,path);g.DrawPath(pen,path);}
        string text=SelectedItem==null?"":Convert.ToString(SelectedItem);
        // The text area starts 10 scaled px in and leaves 36 scaled px on the right for the arrow;
        // a null selection draws an empty string.
        PremiumGraphics.DrawText(g,text,Font,new Rectangle((int)(10*scale),0,Math.Max(0,ClientSize.Width-(int)(36*scale)),ClientSize.Height),
            Enabled?Color.FromArgb(24,45,73):SystemColors.GrayText,
            TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter);
        using(var pen=new Pen(Color.FromArgb(80,104,134),1.4F*scale)){
            // The chevron sits 16 scaled px from the right edge and is vertically centred, a V
            // from (x-3, y-2) down to (x, y+1) and up to (x+3, y-2).
            float x=ClientSize.Width-16*scale,y=ClientSize.Height/2F;
            g.DrawLines(pen,new[]{new PointF(x-3*scale,y-2*scale),new PointF(x,y+1*scale),new PointF(x+3*scale,y-2*scale)});
        }
        if(Focused&&ShowFocusCues)ControlPaint.DrawFocusRectangle(g,Rectangle.Inflate(ClientRectangle,-4,-4));
        }
    }
}
}
