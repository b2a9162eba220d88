/*
 * Compares the answer segments on screen with a newly produced list, pairing them by index, and
 * plans an edit for each pair in the shared prefix. It stops at the first pair whose kind (code or
 * prose) or code language differs.
 */
namespace DradaVo.UI.Shell.Pure;

public sealed record SegmentUpdate(int Index, SegmentAction Action, string Text);

public sealed record AnswerRefreshPlan(IReadOnlyList<SegmentUpdate> Updates, int RebuildFrom);

public static class AnswerRefresh
{
    public static AnswerRefreshPlan Plan(IReadOnlyList<AnswerSegment> shown, IReadOnlyList<AnswerSegment> next)
    {
        var updates = new List<SegmentUpdate>();
        var overlap = Math.Min(shown.Count, next.Count);
        var i = 0;
        for (; i < overlap; i++)
        {
            var old = shown[i];
            var neu = next[i];
            if (old.IsCode != neu.IsCode) break;
            if (old.IsCode && old.Language != neu.Language) break;
            if (string.Equals(old.Text, neu.Text, StringComparison.Ordinal))
                updates.Add(new SegmentUpdate(i, SegmentAction.Keep, string.Empty));
            else if (old.IsCode)
                updates.Add(new SegmentUpdate(i, SegmentAction.ReplaceCode, neu.Text));
            else if (neu.Text.StartsWith(old.Text, StringComparison.Ordinal))
                updates.Add(new SegmentUpdate(i, SegmentAction.AppendProse, neu.Text[old.Text.Length..]));
            else
                updates.Add(new SegmentUpdate(i, SegmentAction.ReplaceProse, neu.Text));
        }
        // RebuildFrom is the first index without an update, so everything from there on in both
        // lists, including added or dropped segments, falls outside Updates.
        return new AnswerRefreshPlan(updates, i);
    }
}
