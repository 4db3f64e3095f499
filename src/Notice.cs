/*
 * Builds and shows the short on-screen lines for breaks and inspirations. Started fills a verb
 * template looked up by break id, and Ended picks the closing wording. Show makes a Godot Label
 * under the game UI and stacks it below the lines still on screen, kept in Live. It fades the
 * label out and frees it. Show does nothing while Guard is resting, and its failures are handed to
 * Guard.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace AshMentalStates
{
    /// <summary>Short lines shown near the top of the screen when a break starts or ends, or a pawn
    /// is inspired. Each fades out after a few seconds; lines shown together stack downwards.</summary>
    internal static class Notice
    {
        public static string Started(string who, string breakId, string? target, string? finalStraw, Pronouns p)
        {
            // An unknown break id falls back to the generic wording.
            var verb = Verbs.TryGetValue(breakId, out var known) ? known : "has broken down";
            // {0} takes the target and {1} the reflexive pronoun, e.g. "Withdrawn" for a woman
            // gives "… has withdrawn into herself."; a null target reads "someone".
            var line = who + " " + string.Format(verb, target ?? "someone", p.Themselves ?? "themselves") + ".";
            // The final straw becomes a second sentence using the object pronoun.
            if (!string.IsNullOrEmpty(finalStraw)) return $"{line} Weighing on {p.Them ?? "them"} most: {finalStraw}.";
            return line;
        }

        public static string Ended(string who, string breakId)
        {
            // The three fighting breaks end as calming down; every other id ends as recovered.
            if (breakId == "Berserk" || breakId == "Fixation" || breakId == "LashingOut") return who + " has calmed down.";
            return who + " has recovered.";
        }

        public static void Show(string text) => Show(text, new Color(1f, 0.82f, 0.62f, 1f));

        public static void Show(string text, Color colour)
        {
            // Nothing is shown while the backoff is resting, while notices are switched off, or
            // for empty text.
            if (Guard.Resting || !Enabled || string.IsNullOrEmpty(text)) return;
            try
            {
                Node? root = Ascent.UI.GameUI.Instance;
                // With no game UI there is nowhere to put the line, so it is dropped.
                if (root == null) return;
                var label = new Label { Text = text, Name = "MindNotice" };
                label.HorizontalAlignment = HorizontalAlignment.Center;
                label.AddThemeFontSizeOverride("font_size", 22);
                label.AddThemeColorOverride("font_color", colour);
                label.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 1f));
                label.AddThemeConstantOverride("outline_size", 6);
                root.AddChild(label);
                // The label is pinned to the top centre at its own size; the stacking offset below
                // is added on top of that.
                label.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterTop, Control.LayoutPresetMode.KeepSize);
                // Lines already freed or about to be are dropped first, so the stack starts again
                // at 132 once the old lines have faded.
                Live.RemoveAll(l => !GodotObject.IsInstanceValid(l) || l.IsQueuedForDeletion());
                // The new line goes 30 below the lowest live one, e.g. live lines at 132 and 162 put
                // it at 192.
                label.Position += new Vector2(0f, Live.Count == 0 ? 132f : Live.Max(l => l.Position.Y) - label.Position.Y + 30f);
                Live.Add(label);
                // The tween holds the line for 5 seconds, fades its alpha to 0 over 1 second, then
                // frees it; Show's next call prunes it from Live.
                var tween = label.CreateTween();
                tween.TweenInterval(5.0);
                tween.TweenProperty(label, "modulate:a", 0f, 1.0);
                tween.TweenCallback(Callable.From(() => label.QueueFree()));
            }
            catch (Exception ex) { Guard.Failed(ex); }
        }

        /// <summary>
        /// Show skips its work while this is resting and reports its exceptions to it.
        /// </summary>
        private static readonly Backoff Guard = new Backoff("notices");
        internal static bool Enabled = true;

        private static readonly Dictionary<string, string> Verbs = new Dictionary<string, string>
        {
            ["Sulking"] = "is sulking",
            ["HidingAway"] = "is hiding away",
            ["ComfortEating"] = "is comfort eating",
            ["PickingFights"] = "is picking fights",
            ["Withdrawn"] = "has withdrawn into {1}",
            ["Tantrum"] = "is throwing a tantrum",
            ["WanderingDaze"] = "is wandering in a daze",
            ["Breakdown"] = "is having a breakdown",
            ["Binge"] = "is binge eating",
            ["LashingOut"] = "is lashing out at {0}",
            ["Berserk"] = "has gone berserk",
            ["Catatonic"] = "has gone catatonic",
            ["GivesUp"] = "has given up and is walking away",
            ["Fixation"] = "is out to hurt {0}",
        };

        public static readonly Color Good = new Color(0.62f, 0.95f, 0.66f, 1f);
        /// <summary>
        /// These are the labels still on screen, used to place the next line; they are pruned only
        /// inside Show.
        /// </summary>
        private static readonly List<Label> Live = new List<Label>();
    }
}
