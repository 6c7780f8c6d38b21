using System;
using System.Collections.Generic;
using RoR2;

namespace GojoSatoruMod.Guide
{
    // A character's how-to-play book: its pages, and the moments that pop a card up on their own.
    internal sealed class GuideBook
    {
        internal readonly List<GuidePage> Pages = new List<GuidePage>();

        internal readonly List<GuideMoment> Moments = new List<GuideMoment>();

        // Null is ignored: a shared page may not exist for this character.
        internal GuideBook Add(GuidePage page)
        {
            if (page != null) Pages.Add(page);
            return this;
        }

        internal GuideBook Add(GuideMoment moment)
        {
            Moments.Add(moment);
            return this;
        }
    }

    internal sealed class GuidePage
    {
        internal string Id { get; private set; }

        internal string Title { get; private set; }

        internal GuideCard[] Cards { get; private set; }

        private Func<GuideContext, bool> when;

        internal static GuidePage Of(string id, string title, params GuideCard[] cards) =>
            new GuidePage { Id = id, Title = title, Cards = cards };

        internal GuidePage If(Func<GuideContext, bool> condition) { when = condition; return this; }

        internal GuidePage As(string id) { Id = id; return this; }

        internal bool Shows(GuideContext context) => when == null || when(context);
    }

    // A card shown by itself for a while when its condition turns true (the rising edge only).
    internal sealed class GuideMoment
    {
        internal string Id { get; private set; }

        internal string PageId { get; private set; }

        internal Func<GuideContext, bool> When { get; private set; }

        internal GuideCard Card { get; private set; }

        // The condition at the last look, so it fires again only after going false.
        internal bool Was;

        internal static GuideMoment Of(string id, string pageId, Func<GuideContext, bool> when, GuideCard card) =>
            new GuideMoment { Id = id, PageId = pageId, When = when, Card = card };
    }

    internal sealed class GuideContext
    {
        internal CharacterBody Body { get; }

        internal GuideContext(CharacterBody body)
        {
            Body = body;
        }
    }
}
