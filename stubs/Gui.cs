// Stand-in for the game and Unity: GUI types that draw as text lines and take the host's queued clicks.
using System;
using UnityEngine;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
        /// <summary>
        /// Unity prints labelled fields such as x: and width:, where this prints bare numbers.
        /// </summary>
        public override string ToString() => "(" + x + ", " + y + ", " + width + ", " + height + ")";
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    }
}

namespace Verse
{
    public static class Widgets
    {
        private static Vector2 origin;

        public static void BeginScrollView(Rect outRect, ref Vector2 scrollPosition, Rect viewRect, bool showScrollbars = true) =>
            origin = new Vector2(outRect.x - scrollPosition.x, outRect.y - scrollPosition.y);

        public static void EndScrollView() => origin = default(Vector2);

        internal static Rect OnScreen(Rect rect) => new Rect(rect.x + origin.x, rect.y + origin.y, rect.width, rect.height);

        public static void Label(Rect rect, string label) => StandInHost.Draw("Label " + label, OnScreen(rect));

        public static float HorizontalSlider(Rect rect, float value, float min, float max, bool middleAlignment = false, string label = null, string leftAlignedLabel = null, string rightAlignedLabel = null, float roundTo = -1f)
        {
            Rect onScreen = OnScreen(rect);
            if (StandInHost.Clicked(onScreen, out Vector2 p))
                value = min + (p.x - onScreen.x) / onScreen.width * (max - min);
            StandInHost.Draw("Slider " + value.ToString("0.###") + " in " + min + ".." + max, onScreen);
            return value;
        }
    }

    public class Listing_Standard
    {
        private Rect rect;
        private float curY;

        public void Begin(Rect rect)
        {
            this.rect = rect;
            curY = 0f;
        }

        public void End() { }

        public Rect GetRect(float height, float widthPct = 1f)
        {
            Rect row = new Rect(rect.x, rect.y + curY, rect.width * widthPct, height);
            curY += height;
            return row;
        }

        public void Gap(float gapHeight = 12f) => curY += gapHeight;

        /// <summary>
        /// Draws no line, unlike the game.
        /// </summary>
        public void GapLine(float gapHeight = 12f) => Gap(gapHeight);

        public Rect Label(string label, float maxHeight = -1f, string tooltip = null)
        {
            // Row height is fixed at 24 here; the game measures the label's text.
            Rect row = GetRect(24f);
            Widgets.Label(row, label);
            Gap(2f);
            return row;
        }

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            Rect row = Widgets.OnScreen(GetRect(24f));
            if (StandInHost.Clicked(row, out _))
                checkOn = !checkOn;
            StandInHost.Draw("Checkbox " + label + ": " + (checkOn ? "on" : "off") + " - " + tooltip, row);
            Gap(2f);
        }
    }
}
