/*
 * Reads the overlay text style from settings and draws text in that style. The settings are reread
 * at most every quarter second of unscaled time. In background mode, text is a plain label over a
 * translucent black box. In outline mode, it is white text over eight black copies offset by the
 * outline thickness. Callers use DrawBg and then Label on Repaint. MarkDirty makes the next call
 * reread settings and refill the box texture.
 */
using System;
using UnityEngine;

namespace Dart.Runtime
{
    /// <summary>
    /// Global overlay text styling read from settings.
    ///
    /// KEYS (settings.json):
    ///   overlay_style             = "background" (filled dark rect behind the text, default)
    ///                               | "outline" (outline-only text)
    ///   overlay_outline_thickness = "2"   (1..4 px, default 2)
    ///   overlay_outline_opacity   = "100" (% 0..100, default 100)
    ///   overlay_bg_alpha          = "70"  (background-mode black-rect alpha % 0..100)
    ///
    /// Outline mode rendering: 8-directional pass offset by the thickness in black at the
    /// outline opacity, then 1 centre pass in white.
    /// </summary>
    internal static class DartOverlayStyle
    {
        public const string K_OverlayBgAlpha="overlay_bg_alpha";
        public const string K_Style="overlay_style";
        public const string K_OutlineThickness="overlay_outline_thickness";
        public const string K_OutlineOpacity="overlay_outline_opacity";

        // BG rect — the fill drawn in background mode.
        static Texture2D _bg;
        /// <summary>
        /// Four straight then four diagonal directions; each is multiplied by the thickness.
        /// </summary>
        static readonly int[] s_offX={-1,1,0,0,-1,1,-1,1};
        static readonly int[] s_offY={0,0,-1,1,-1,-1,1,1};

        // Outline text style
        static GUIStyle _outlineStyle;
        /// <summary>
        /// -1 never matches a real alpha, so EnsureBg refills the texture next time.
        /// </summary>
        static int _lastAlpha=-1;

        // outline parameters (set by RefreshCfg)
        static int _cThick=2; // outline offset in px (1..4)
        static int _cOpacity=100; // %
        static bool _cOutline;
        static int _cAlpha=70;
        /// <summary>
        /// Unscaled time before which RefreshCfg returns at once; 0 forces a reread.
        /// </summary>
        static float _cfgNext;
        static void RefreshCfg()
        {
            float now=Time.unscaledTime;
            // Example: a call at 10.1s rereads and blocks until 10.35s; calls in between use the
            // cached values.
            if(now<_cfgNext)return;_cfgNext=now+.25f; // at most 4 refreshes per second
            // Any value other than exactly "outline", or a read failure, selects background mode.
            try{_cOutline=DartSettings.GetString(K_Style,"background")=="outline";}
            catch{_cOutline=false;}
            _cThick=ReadInt(K_OutlineThickness,2,1,4);
            _cOpacity=ReadInt(K_OutlineOpacity,100,0,100);
            _cAlpha=ReadInt(K_OverlayBgAlpha,70,0,100);
        }

        /// <summary>
        /// True when the global overlay style is OUTLINE (outline-only text). False in background mode.
        /// </summary>
        public static bool OutlineMode{get{RefreshCfg();return _cOutline;}}

        /// <summary>
        /// Draws the semi-transparent black background rect over <paramref name="rect"/> ONLY on
        /// Repaint. Does nothing in outline mode.
        /// </summary>
        public static void DrawBg(Rect rect)
        {
            if(Event.current.type!=EventType.Repaint)return;
            RefreshCfg();
            // The cached alpha is used, so a changed overlay_bg_alpha shows within a quarter
            // second.
            if(_cOutline)return; // outline mode has NO fill
            EnsureBg();
            if(_bg!=null)GUI.DrawTexture(rect,_bg);
        }

        /// <summary>
        /// Draws <paramref name="text"/> with the active style on Repaint only: a plain GUI.Label in
        /// background mode, an 8-direction dark outline around white text in outline mode.
        /// </summary>
        public static void Label(Rect rect,string text,GUIStyle style)
        {
            if(Event.current.type!=EventType.Repaint)return; // draws on Repaint only
            RefreshCfg();
            if(!_cOutline){GUI.Label(rect,text,style);return;} // background mode: plain label
            DrawOutlined(rect,text,style);
        }

        /// <summary>
        /// Renders <paramref name="text"/> (tags stripped) as an 8-way outline + centre fill.
        /// </summary>
        private static void DrawOutlined(Rect rect,string text,GUIStyle srcStyle)
        {
            string plain=StripTags(text);
            int t=_cThick;
            // Converts percent to alpha: 70 gives 0.7.
            float a=Mathf.Clamp01(_cOpacity*.01f);
            GUIStyle os=EnsureOutlineStyle(srcStyle);
            // One shared style is recoloured for each pass: black at the outline alpha for the
            // eight copies, then white for the centre copy drawn on top.
            os.normal.textColor=new Color(0,0,0,a);
            // With thickness 2, the copies sit at ±2px horizontally, vertically and diagonally.
            for(int i=0;i<8;i++)GUI.Label(new Rect(rect.x+s_offX[i]*t,rect.y+s_offY[i]*t,rect.width,rect.height),plain,os);
            os.normal.textColor=Color.white;
            GUI.Label(rect,plain,os);
        }
        /// <summary>
        /// Resetting both caches forces a settings reread and a texture refill on the next draw.
        /// </summary>
        public static void MarkDirty(){_lastAlpha=-1;_cfgNext=0;}
        static GUIStyle EnsureOutlineStyle(GUIStyle src)
        {
            if(_outlineStyle==null)_outlineStyle=new GUIStyle();
            // Copies alignment and size from the caller's style; without one it uses UpperLeft and
            // 14.
            _outlineStyle.alignment=src!=null?src.alignment:TextAnchor.UpperLeft;
            _outlineStyle.fontSize=src!=null?src.fontSize:14;
            // Font style is copied from the caller's style; rich text is written through the private field.
            try
            {
                _outlineStyle.fontStyle=src!=null?src.fontStyle:FontStyle.Normal;
                var rt=typeof(GUIStyle).GetField("m_RichText",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic);
                // Rich text is turned off because the text is already stripped of tags.
                if(rt!=null)rt.SetValue(_outlineStyle,0); // RichText.Off
            }
            catch { /* fields missing: keep defaults */ }
            return _outlineStyle;
        }
        // Removes markup tags so the outline passes don't render them as text.
        private static string StripTags(string s)
        {
            // Returns the input unchanged when it has no '<'.
            if(string.IsNullOrEmpty(s)||s.IndexOf('<')<0)return s;
            System.Text.StringBuilder sb=new System.Text.StringBuilder(s.Length);
            bool skip=false;
            // Drops everything from a '<' to the next '>', e.g. "<b>Hi</b>" becomes "Hi". Text
            // after an unmatched '<' is dropped too.
            for(int i=0;i<s.Length;i++){char c=s[i];if(c=='<')skip=true;else if(c=='>')skip=false;else if(!skip)sb.Append(c);}
            return sb.ToString();
        }
        private static void EnsureBg()
        {
            int a=_cAlpha; // 0..100
            // The pixel is rewritten only when the alpha has changed or the texture is missing.
            if(_bg!=null&&a==_lastAlpha)return; // no-op cache
            _lastAlpha=a;
            float ga=Mathf.Clamp01(a*.01f);
            if(_bg==null){_bg=new Texture2D(1,1,TextureFormat.RGBA32,false);_bg.hideFlags=HideFlags.HideAndDontSave;}
            _bg.SetPixel(0,0,new Color(0,0,0,ga));
            _bg.Apply();
        }
        /// <summary>
        /// Reads an int setting clamped to [min, max]; returns the fallback when it is missing,
        /// invalid or the settings cannot be read.
        /// </summary>
        private static int ReadInt(string key,int fallback,int min,int max)
        {
            // A value that parses is clamped into range, e.g. thickness "7" gives 4. A value that
            // does not parse, or a read that throws, gives the fallback.
            try{int v;if(int.TryParse(DartSettings.GetString(key,fallback.ToString()),out v))return Mathf.Clamp(v,min,max);}
            catch { /* unavailable: fallback */ }
            return fallback;
        }
    }
}
