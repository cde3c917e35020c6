using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace KeelToOrbit
{
    /// <summary>
    /// The account's marked rooms, as the server last answered. Every answer replaces
    /// the one list, and everything that shows marks reads from it.
    /// </summary>
    public class GalaxyMarks
    {
        /// <summary>The account's allowance, or 0 until a request has been answered:
        /// 0 means "do not show a marking view as full", not "no marks allowed", which
        /// is why <see cref="Full"/> requires it to be positive first.</summary>
        public int Max { get; private set; }

        /// <summary>The whole list, as the server sent it.</summary>
        public List<JObject> List { get; private set; } = new();

        /// <summary>The room ids of the marks.</summary>
        public HashSet<string> Ids { get; private set; } = new();

        /// <summary>The longest remark the server accepts; 40 until it says otherwise.</summary>
        public int NoteMax { get; private set; } = 40;

        public JObject Has(string roomId) =>
            List.FirstOrDefault(b => (string)b["roomId"] == roomId);

        /// <summary>Marking another room is refused at the allowance, so the popup's
        /// control is withdrawn rather than answered with a failed request.</summary>
        public bool Full => Max > 0 && List.Count >= Max;

        public async Task Load() => Take(await Api.Get("/api/bookmarks"));

        /// <summary>Adds or updates a mark. Reads the note off the list when none is
        /// given, so marking a room that is already marked does not wipe the reader's
        /// remark.</summary>
        public async Task Save(string roomId, string note = null)
        {
            // An empty note is sent rather than null when the room has no note yet.
            Take(await Api.Post("/api/bookmarks", new { roomId,
                note = note ?? (string)Has(roomId)?["note"] ?? "" }));
        }

        /// <summary>Removes the mark of a room.</summary>
        public async Task Remove(string roomId) =>
            Take(await Api.Post("/api/bookmarks/remove", new { roomId }));

        void Take(JObject body)
        {
            // An answer without a list is ignored, so a failed request leaves the last known marks
            // in place.
            if (body?["bookmarks"] is not JArray a) return;
            // The list and id set are replaced whole, never edited, so readers holding the old
            // ones see a consistent snapshot.
            List = a.OfType<JObject>().ToList();
            Ids = new(List.Select(b => (string)b["roomId"]));
            // Limits keep their earlier value when an answer omits them.
            Max = (int?)body["max"] ?? Max;
            NoteMax = (int?)body["noteMax"] ?? NoteMax;
        }
    }
}
