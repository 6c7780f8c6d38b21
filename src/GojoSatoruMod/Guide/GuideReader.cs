using System.Collections.Generic;
using System.Text;
using GojoSatoruMod.Components;
using GojoSatoruMod.Content;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace GojoSatoruMod.Guide
{
    // Reads the local player's character's book. Paging: the guide key opens the first visible page, each press
    // turns to the next, and the press on the last page closes the book. Goals and moments are watched while closed.
    internal sealed class GuideReader : MonoBehaviour
    {
        private const float MomentSeconds = 6f;

        private static GuideReader instance;

        private readonly List<GuidePage> visible = new List<GuidePage>();
        private CharacterBody body;
        private GuideContext context;
        private GuideBook book;
        private bool open;
        private int page;
        private GuideMoment moment;
        private float momentUntil;
        private HGTextMeshProUGUI pageText;
        private HGTextMeshProUGUI momentText;

        // Called once by Plugin.Awake; the reader lives for the whole game.
        internal static void Ensure()
        {
            if (instance) return;
            var holder = new GameObject("GuideReader");
            DontDestroyOnLoad(holder);
            instance = holder.AddComponent<GuideReader>();
            Plugin.Log.LogInfo("guide: reader ready key=" + JujutsuInput.Describe(JujutsuConfig.GuideKey));
        }

        private void Update()
        {
            CharacterBody local = GojoExtraSkillHud.LocalBody;
            if (!local) local = null;
            if (!ReferenceEquals(local, body)) Follow(local);

            if (book != null) Watch();
            if (book != null && visible.Count > 0 && JujutsuInput.GetKeyDown(JujutsuConfig.GuideKey)) Turn();

            GojoExtraSkillHud.ShowLine(this, ref pageText, "HUD Guide page", book != null && open ? PageText() : null, Color.white, null);
            bool momentShown = book != null && moment != null && Time.time < momentUntil;
            GojoExtraSkillHud.ShowLine(this, ref momentText, "HUD Guide moment", momentShown ? MomentText() : null, Color.white, null);
        }

        private void Follow(CharacterBody local)
        {
            body = local;
            context = new GuideContext(local);
            JujutsuCharacter character = local ? JujutsuCharacters.ForBody(local) : null;
            // A fresh book for every body, so a new run starts with its goals to do again.
            book = character?.Guide?.Invoke();
            open = false;
            moment = null;
            if (book != null)
            {
                Plugin.Log.LogInfo($"guide: book character={character.Key} pages={book.Pages.Count} moments={book.Moments.Count}");
            }
        }

        // Visible pages, their goals, and the moments whose condition has just turned true.
        private void Watch()
        {
            visible.Clear();
            foreach (GuidePage shown in book.Pages)
            {
                if (!shown.Shows(context)) continue;
                visible.Add(shown);
                foreach (GuideCard card in shown.Cards)
                {
                    if (card.AppliesTo(body) && card.Check(body))
                    {
                        Plugin.Log.LogInfo($"guide: goal done page={shown.Id} goal=\"{card.Goal}\"");
                    }
                }
            }

            foreach (GuideMoment watched in book.Moments)
            {
                bool now = watched.When(context);
                if (now && !watched.Was)
                {
                    moment = watched;
                    momentUntil = Time.time + MomentSeconds;
                    Plugin.Log.LogInfo($"guide: moment id={watched.Id} page={watched.PageId}");
                }

                watched.Was = now;
            }

            if (page >= visible.Count) page = Mathf.Max(0, visible.Count - 1);
        }

        private void Turn()
        {
            if (!open)
            {
                open = true;
                page = 0;
            }
            else if (++page >= visible.Count)
            {
                open = false;
            }

            Plugin.Log.LogInfo(open ? $"guide: page={page + 1}/{visible.Count} id={visible[page].Id}"
                                    : "guide: closed");
        }

        private string PageText()
        {
            if (visible.Count == 0) return "GUIDE (no pages)";
            string key = JujutsuInput.Describe(JujutsuConfig.GuideKey);
            var text = new StringBuilder($"GUIDE {page + 1}/{visible.Count} [{key}] next\n");
            for (int i = 0; i < visible.Count; i++)
            {
                text.Append(i == page ? "> " : "  ").Append(GuideText.Expand(visible[i].Title)).Append('\n');
            }

            foreach (GuideCard card in visible[page].Cards)
            {
                if (card.AppliesTo(body)) text.Append(card.Render(body));
            }

            return text.ToString().TrimEnd();
        }

        // The moment's card under the title of the page it belongs to.
        private string MomentText()
        {
            GuidePage owner = book.Pages.Find(p => p.Id == moment.PageId);
            string heading = owner == null ? "GUIDE\n" : "GUIDE: " + GuideText.Expand(owner.Title) + "\n";
            return (heading + moment.Card.Render(body)).TrimEnd();
        }

        // A HUD text child of the reader, disabled while there is nothing to show.
    }
}
