/*
 * Guards moves away from the card against unsaved edits: Changed sets the dirty flag that Confirm
 * checks, so Confirm only prompts after an edit.
 */
using System;
using Melranex;
using UnityEngine;
using UnityEngine.UI;

namespace EvlaRix
{
    // カードクリエーター：自分でカードをつくる場所。
    public partial class CardCreator : MonoBehaviour
    {
        void Confirm(Action next)
        {
            if (!dirty) { next(); return; }
            // If Save returns false, next is not called and the user stays here.
            Ask("保存していない変更があります。", ("保存して進む", new Color(.60f, .40f, .12f), () => { if (Save()) next(); }), ("保存しないで進む", new Color(.45f, .22f, .22f), () => next()));
        }

        void Changed(bool rebuildForm = true)
        {
            dirty = true;
            CustomCards.Refresh(cur);
            // Passing false redraws only the preview and leaves the form as it is.
            if (rebuildForm) BuildForm(false);
            else RebuildPreview();
        }
    }
}
