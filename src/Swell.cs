using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeLio.Replace
{
    /// <summary>One question of the swelling check, in plain words.</summary>
    internal sealed class SwellQuestion
    {
        /// <summary>
        /// All fields are set once here. The private setters keep a question read-only after
        /// construction.
        /// </summary>
        public SwellQuestion(string id, string text, string hint, string sign)
        {
            Id = id; Text = text; Hint = hint; Sign = sign;
        }
        public string Id { get; private set; }
        public string Text { get; private set; }
        public string Hint { get; private set; }
        /// <summary>The sign this question asks about, in short words.</summary>
        public string Sign { get; private set; }
    }

    /// <summary>
    /// Seven physical checks. Windows can read swelling from no sensor; the point of the list is to look at
    /// the case and say so, rather than let a green "healthy" stand for something the app cannot see.
    /// </summary>
    internal static class Swell
    {
        /// <summary>One "yes" anywhere is enough to stop.</summary>
        public static readonly SwellQuestion[] Questions = new SwellQuestion[]
        {
            new SwellQuestion("touchpad", "Is the touchpad raised, tilted or hard to click?",
                "Run a finger across its edges. Many packs sit right under it.",
                "touchpad raised or hard to click"),
            new SwellQuestion("lid", "Does the lid or the bottom cover no longer close flush?",
                "Look for a lid that stays open a little or a cover that bows outwards.",
                "lid or bottom cover does not close flush"),
            new SwellQuestion("rock", "Does the laptop rock on a flat table?",
                "Close it, put it on a hard, flat surface and touch the corners one by one.",
                "laptop rocks on a flat table"),
            new SwellQuestion("seam", "Is there a new gap in the seam of the case?",
                "Look along all four sides, also next to the ports and the hinges.",
                "gap in the seam of the case"),
            new SwellQuestion("bulge", "Is the keyboard, the palm rest or the battery itself bulging?",
                "Compare the left and the right side with your eye at table height. Do not press on it.",
                "keyboard, palm rest or battery bulging"),
            new SwellQuestion("smell", "Is there a sweet or solvent-like smell?",
                "Leaked electrolyte can smell sweet or like nail polish remover.",
                "sweet or solvent-like smell"),
            new SwellQuestion("heat", "Does the battery area get unusually hot?",
                "Hot while the laptop is idle, off or only charging. A fan fault can do this too, so have it looked at.",
                "unusual heat in the battery area")
        };

        /// <summary>A check older than this is asked again.</summary>
        public const int ValidDays = 30;

        /// <summary>
        /// Evaluate returns Danger on the first Yes, even if other questions are unanswered. A
        /// missing answer and Answer.None both count as unanswered. Answers whose ids match no
        /// question are ignored.
        /// </summary>
        public static SwellResult Evaluate(IDictionary<string, Answer> answers)
        {
            int asked = 0;
            int unsure = 0;
            foreach (var q in Questions)
            {
                Answer a;
                if (!answers.TryGetValue(q.Id, out a) || a == Answer.None) continue;
                if (a == Answer.Yes) return SwellResult.Danger;
                asked++;
                if (a == Answer.NotSure) unsure++;
            }
            // Precedence is Danger, then NotStarted, Incomplete, NotSure and NoSigns. For example,
            // five No answers give Incomplete, six No and one NotSure give NotSure, and seven No
            // give NoSigns.
            if (asked == 0) return SwellResult.NotStarted;
            if (asked < Questions.Length) return SwellResult.Incomplete;
            return unsure > 0 ? SwellResult.NotSure : SwellResult.NoSigns;
        }

        /// <summary>
        /// Uses the same unanswered rule as Evaluate, so a Yes counts as answered here.
        /// </summary>
        public static int Left(IDictionary<string, Answer> answers)
        {
            return Questions.Count(q => !answers.ContainsKey(q.Id) || answers[q.Id] == Answer.None);
        }

        /// <summary>
        /// Returns the short sign texts for one kind of answer, in question order. It is empty when
        /// none match.
        /// </summary>
        public static List<string> Signs(IDictionary<string, Answer> answers, Answer which)
        {
            return Questions.Where(q => answers.ContainsKey(q.Id) && answers[q.Id] == which)
                            .Select(q => q.Sign).ToList();
        }

        /// <summary>True when the check is older than 30 days; false when there is none.</summary>
        public static bool IsStale(DateTime? answeredOn, DateTime now)
        {
            // Only calendar dates are compared, so the time of day never matters. A check answered
            // on day 0 is still valid on day 30 and stale on day 31.
            return answeredOn != null && (now.Date - answeredOn.Value.Date).TotalDays > ValidDays;
        }
    }
}
