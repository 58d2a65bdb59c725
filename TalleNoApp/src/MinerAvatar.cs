/*
 * A square UI element that shows a mountain picture, either a PNG texture loaded from Resources or
 * a 16×16 character sprite painted cell by cell, and can flash a coloured "!" above itself. The
 * constructor and SetFloor set the background image, while Draw is registered as the element's
 * mesh callback and repaints the sprite and the "!". React starts the "!" by storing a colour and
 * an expiry time that Draw reads. It then schedules the repaints that animate the sign and later
 * clear it.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App {
// Shows the mountain/miner PNG when present and floats a coloured "!" when React is called.
// The pixel mountain remains as fallback if the PNG is missing.
public class MinerAvatar : VisualElement {
    const int G=16;
    readonly char[,] _c=new char[G,G];
    /// <summary>
    /// _png decides whether Draw skips the pixel sprite, because the background image already shows
    /// the picture.
    /// </summary>
    int _frame; float _bangUntil; Color _bang=Color.clear; bool _png;
    /// <summary>
    /// Starts at 0, so SetFloor(0) does nothing until another floor has been set.
    /// </summary>
    int _floor;

    static readonly string[] Mountain=new string[]{
"................",
"......kk........",
".....kRrk.......",
"....kRrrdk..kk..",
"....kRrrrdkkRrk.",
"...kRrr*rrdRrrdk",
"...kRrrrrrdrrrdk",
"..kRrrrrdrrrrrdk",
"..kRrrrrrrr*rrdk",
".kRrrrkkkkrrrrrk",
".kRrrkwDDwkrrrdk",
"kRrrrkwDDDwkrrdk",
"kggrrkwDDDwkrggk",
"kgggkkwDDDwkkggk",
".kkkkkkkkkkkkkk.",
"................"};

    static readonly string[] Bang=new string[]{".KKKK.","K!!!!K","K!!!!K","K!!!!K","K!!!!K",".K!!K.",".K!!K.",".KKKK.",".K!!K.",".KKKK."};

    public MinerAvatar(){
        AddToClassList("miner-avatar");
        pickingMode=PickingMode.Ignore;
        Texture2D png=Resources.Load<Texture2D>("ui/mine_avatar");
        _png=png!=null;
        if(_png){
            style.backgroundImage=new StyleBackground(png);
            style.backgroundSize=new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
            style.borderTopLeftRadius=12;style.borderTopRightRadius=12;style.borderBottomLeftRadius=12;style.borderBottomRightRadius=12;
        }
        generateVisualContent+=Draw;
    }

    /// n<=0 restores the built-in PNG; n>=1 sets the current mine mountain.
    public void SetFloor(int n){
        // A failed texture load returns before _floor changes, so the same floor can be tried
        // again later.
        if(n==_floor)return;
        Texture2D t=n>0?FloorArt.Tex(n):Resources.Load<Texture2D>("ui/mine_avatar");
        if(t==null)return;
        _floor=n;_png=true;
        style.backgroundImage=new StyleBackground(t);
        style.backgroundSize=new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
        style.borderTopLeftRadius=12;style.borderTopRightRadius=12;style.borderBottomLeftRadius=12;style.borderBottomRightRadius=12;
    }

    /// Floats a "!" in the given colour above the avatar for a moment.
    public void React(Color color){
        // The repaint scheduled after 1250 ms lands just after the 1.2 s expiry, so Draw sees no
        // time left and the "!" disappears.
        _bang=color; _bangUntil=Time.realtimeSinceStartup+1.20f;
        MarkDirtyRepaint(); schedule.Execute(MarkDirtyRepaint).ExecuteLater(1250);
    }

    /// <summary>
    /// Writes that fall outside the grid are dropped, so Stamp and Line can safely pass coordinates
    /// off the edge.
    /// </summary>
    void Put(int x,int y,char ch){if(x>=0&&y>=0&&x<G&&y<G)_c[y,x]=ch;}
    /// <summary>
    /// The '.' character is transparent, so it leaves the cell underneath unchanged.
    /// </summary>
    void Stamp(string[] sp,int ox,int oy){for(int y=0;y<sp.Length;y++)for(int x=0;x<sp[y].Length;x++)if(sp[y][x]!='.')Put(ox+x,oy+y,sp[y][x]);}
    /// <summary>
    /// This is Bresenham's line algorithm, which uses an integer error term to choose whether to
    /// step in x, in y, or in both, and plots every cell along the way.
    /// </summary>
    void Line(int x0,int y0,int x1,int y1,char ch){
        int dx=Math.Abs(x1-x0),sx=x0<x1?1:-1,dy=-Math.Abs(y1-y0),sy=y0<y1?1:-1,e=dx+dy;
        while(true){Put(x0,y0,ch);if(x0==x1&&y0==y1)break;int e2=2*e;if(e2>=dy){e+=dy;x0+=sx;}if(e2<=dx){e+=dx;y0+=sy;}}
    }

    void Compose(int f){
        // The grid is reset to '.' on every call so the previous frame leaves no cells behind.
        for(int y=0;y<G;y++)for(int x=0;x<G;x++)_c[y,x]='.';
        Stamp(Mountain, 0, 0);
    }

    Color Col(char ch){
        switch(ch){
            case 'k':return new Color32(30,20,18,255);
            case 'y':return new Color32(242,194,27,255);
            case 'Y':return new Color32(255,224,106,255);
            case 's':return new Color32(251,217,184,255);
            case 'e':return new Color32(30,20,18,255);
            case 'v':return new Color32(224,120,42,255);
            case 'c':return new Color32(47,109,181,255);
            case 'p':return new Color32(60,58,74,255);
            case 'b':return new Color32(90,58,34,255);
            case 'w':return new Color32(169,124,80,255);
            case 'm':return new Color32(185,198,210,255);
            case 'r':return new Color32(122,132,142,255);
            case 'R':return new Color32(168,179,189,255);
            case 'd':return new Color32(86,94,103,255);
            case 'g':return new Color32(79,154,63,255);
            case 'D':return new Color32(20,18,24,255);
            case '*':return new Color32(255,226,90,255);
            case '!':return _bang;
            case 'K':return new Color32(30,20,18,255);
            // Unknown characters become clear, and Draw skips any cell with zero alpha.
            default:return Color.clear;
        }
    }

    void Draw(MeshGenerationContext ctx){
        Rect b=contentRect; if(b.width<4||b.height<4)return;
        // The grid is fitted to the shorter side and centred; for example, a 200×100 rect gives
        // cell=6.25, ox=50 and oy=0.
        float cell=Mathf.Min(b.width,b.height)/G;float ox=(b.width-cell*G)/2f,oy=(b.height-cell*G)/2f;
        Compose(_frame);
        Painter2D p=ctx.painter2D;
        // The 0.3 overlap on the right and bottom edges hides seams between neighbouring cells.
        void C(float x,float y,Color col){p.fillColor=col;p.BeginPath();p.MoveTo(new Vector2(ox+x*cell,oy+y*cell));p.LineTo(new Vector2(ox+(x+1)*cell+.3f,oy+y*cell));p.LineTo(new Vector2(ox+(x+1)*cell+.3f,oy+(y+1)*cell+.3f));p.LineTo(new Vector2(ox+x*cell,oy+(y+1)*cell+.3f));p.ClosePath();p.Fill();}
        if(!_png)
        for(int y=0;y<G;y++)for(int x=0;x<G;x++){Color col=Col(_c[y,x]);if(col.a>0)C(x,y,col);}
        float left=_bangUntil-Time.realtimeSinceStartup;
        if(left>0){
            // While more than 0.95 s remains, which is the first 0.25 s, the sign is drawn one
            // cell higher. A repaint 260 ms later then drops it into place.
            float rise=left>.95f?1f:0f;
            // cx=(16-6)/2=5 centres the six-wide sign, and yTop is -11 or -12, which places it
            // above the content rect.
            float cx=(G-Bang[0].Length)/2f, yTop=-Bang.Length-1f-rise;
            for(int j=0;j<Bang.Length;j++)for(int i=0;i<Bang[j].Length;i++){Color col=Col(Bang[j][i]);if(col.a>0)C(cx+i,yTop+j,col);}
            if(rise>0)schedule.Execute(MarkDirtyRepaint).ExecuteLater(260);
        }
    }
}
}
