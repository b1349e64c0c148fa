/*
 * Records a technician's progress through a battery swap: the chosen track, the answers given, the
 * ticked steps, the short text fields and an optional saved snapshot of the machine beforehand.
 * ToJson writes this state as a JSON object with keys in ordinal order. FromJson rebuilds it from
 * a parsed object, starting from an empty Plan and keeping only the entries that parse and pass
 * their limits, so damaged input yields a partial or empty plan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.Replace
{
    // What the tech is in the middle of doing. Every signal may be absent.
    sealed class Plan
    {
        /// <summary>
        /// The collections are created here and have private setters, so callers change them in
        /// place and never receive null.
        /// </summary>
        public Plan()
        {
            Answers = new Dictionary<string, Answer>();
            Ticks = new HashSet<string>();
            Fields = new Dictionary<string, string>();
        }

        public SwapTrack Track { get; set; }
        public Dictionary<string, Answer> Answers { get; private set; }

        // Computed answers are remembered against the day they were given.
        public DateTime? AnsweredOn { get; set; }

        public HashSet<string> Ticks { get; private set; }
        public Dictionary<string, string> Fields { get; private set; }

        /// <summary>
        /// Returns null for a key that was never set.
        /// </summary>
        public string Field(string key) { string v; return Fields.TryGetValue(key, out v) ? v : null; }

        // True once any step of the swap itself has been ticked.
        public bool SwapDone { get { return new[] { "int.out", "int.in", "int.on", "rem.out", "rem.in", "rem.on" }.Any(t => Ticks.Contains(t)); } }

        // The machine before the swap, when a baseline was saved.
        public Snapshot Before { get; set; }

        public bool IsEmpty
        {
            // AnsweredOn is not checked, so a plan holding only a date still counts as empty.
            get { return Track == SwapTrack.None && Answers.Count == 0 && Ticks.Count == 0 && Fields.Count == 0 && Before == null; }
        }

        public JsonObject ToJson()
        {
            var o = new JsonObject();
            o.Add("app", "LanmeLio Battery Replacement Assistant");
            // Marks the layout version of the saved object.
            o.Add("format", 1);
            o.Add("track", Track.ToString());
            var a = new JsonObject();
            // None answers are not written, and FromJson drops them too. Ordinal sorting keeps
            // the output stable between saves.
            foreach (var kv in Answers.OrderBy(k => k.Key, StringComparer.Ordinal)) if (kv.Value != Answer.None) a.Add(kv.Key, kv.Value.ToString());
            o.Add("answers", a);
            // Only the date is written; the time of day is dropped, and null is written when no
            // date is set.
            o.Add("answeredOn", AnsweredOn == null ? null : AnsweredOn.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            o.Add("ticks", Ticks.OrderBy(t => t, StringComparer.Ordinal).ToList());
            var f = new JsonObject(); foreach (var kv in Fields.OrderBy(k => k.Key, StringComparer.Ordinal)) f.Add(kv.Key, kv.Value);
            o.Add("fields", f);
            o.Add("before", Before == null ? null : Before.ToJson());
            return o;
        }

        public static Plan FromJson(object o)
        {
            var p = new Plan();
            if (!(o is IDictionary<string, object>)) return p;
            // Enum.TryParse is case-insensitive and also accepts numeric strings, so IsDefined
            // rejects numbers that name no member. On failure Track keeps its default value.
            SwapTrack t; if (Enum.TryParse((Json.Str(o, "track") ?? ""), true, out t) && Enum.IsDefined(typeof(SwapTrack), t)) p.Track = t;
            var an = Json.Obj(o, "answers");
            if (an != null) foreach (var kv in an)
            {
                // The value is turned into text before parsing, and None is skipped to mirror
                // ToJson.
                Answer v; if (Enum.TryParse(Convert.ToString(kv.Value, CultureInfo.InvariantCulture), true, out v) && Enum.IsDefined(typeof(Answer), v) && v != Answer.None)
                    p.Answers[kv.Key] = v;
            }
            // Only the exact yyyy-MM-dd form is accepted; anything else leaves AnsweredOn null.
            DateTime d; if (DateTime.TryParseExact((Json.Str(o, "answeredOn") ?? ""), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) p.AnsweredOn = d;
            // Non-string entries, empty strings and strings of 64 or more characters are dropped,
            // and the set collapses duplicates.
            foreach (var v in Json.Arr(o, "ticks")) { var s = v as string; if (!string.IsNullOrEmpty(s) && s.Length < 64) p.Ticks.Add(s); }
            var fi = Json.Obj(o, "fields");
            // Values longer than 60 characters or not strings are dropped; this limit differs from
            // the one applied to ticks.
            if (fi != null) foreach (var kv in fi) { var s = kv.Value as string; if (s != null && s.Length <= 60) p.Fields[kv.Key] = s; }
            // Snapshot.FromJson returns null for a missing object, a bad timestamp or no usable
            // packs, so Before may end up null.
            p.Before = Snapshot.FromJson(Json.Obj(o, "before"));
            return p;
        }
    }
}
