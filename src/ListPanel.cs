using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Hafvisir;

/// A page holding one long list: a title, a note with the count, and a fixed number of row
/// buttons that scroll with the wheel. The owner supplies the rows through the delegates and
/// reads which one was picked from Selected.
internal sealed class ListPanel
{
    // Rows sit on a 30 pitch, 28 high, from 7 inside the list, as the ship list on the Table.
    const float Pitch = 30f, RowH = 28f, Pad = 7f;
    // The list starts under the title, and the owner's buttons go a little below it.
    const float ListTop = 30f, Gap = 8f;

    public readonly GameObject Root;
    public Func<int> Count;
    public Func<int, string> Label;
    public Func<int, Sprite> RowIcon;
    public Func<int, Color> RowTint;
    public Action<int> OnSelect;
    /// An index into the whole list, -1 for none.
    public int Selected = -1;

    readonly string _note;
    readonly int _rows;
    readonly TMP_Text _noteText;
    readonly RectTransform _list;
    readonly Button[] _buttons;
    readonly Image[] _icons;
    int _scroll;

    public ListPanel(Transform parent, string title, string note, float x, float y, float width, int rows)
    {
        _note = note;
        _rows = rows;

        // A small rect at the parent's corner, so children are placed in the parent's own units,
        // as the Table's column is.
        Root = UIKit.Rect(title + "Panel", parent, 0f, 0f, 10f, 10f).gameObject;

        TMP_Text heading = UIKit.Text(Root.transform, true, 22f, TextAlignmentOptions.Left, UIKit.Gold);
        UIKit.Place(heading.rectTransform, x, y, width, 28f);
        heading.text = title;

        _noteText = UIKit.Text(Root.transform, false, 13f, TextAlignmentOptions.TopRight, new Color(1f, 1f, 1f, 0.55f));
        UIKit.Place(_noteText.rectTransform, x + 100f, y + 6f, width - 100f, 18f);

        _list = UIKit.ListArea(Root.transform, x, y + ListTop, width, rows * Pitch + 2f * Pad - 2f, step =>
        {
            // Clamped in Refresh, so the wheel over a short list does nothing.
            _scroll += step;
            Refresh();
        });

        _buttons = new Button[rows];
        _icons = new Image[rows];
        for (int i = 0; i < rows; i++)
        {
            // A copy per pass, so each row's click sees its own number.
            int row = i;
            // The row leaves room on the right for the scrollbar: 294 wide gives 266.
            _buttons[i] = UIKit.Button(_list, "", Pad, Pad + i * Pitch, width - 4f * Pad, RowH, () => Click(row));
            _icons[i] = UIKit.Icon(_buttons[i].transform, 8f, 4f, 20f);
        }
    }

    /// The y under the list, in the parent's units, for a list whose title is at top.
    public float Bottom(float top) => top + ListTop + _rows * Pitch + 2f * Pad - 2f + Gap;

    public void Refresh()
    {
        int count = Count();
        if (Selected >= count) Selected = -1;
        // The list may have shrunk since it scrolled; 20 items in 14 rows allow 0 to 6.
        _scroll = Mathf.Clamp(_scroll, 0, Mathf.Max(0, count - _rows));

        string note = _note + ": " + count;
        if (_noteText.text != note) _noteText.text = note;
        _list.GetComponent<ScrollBar>().Set(_scroll, _rows, count);

        for (int row = 0; row < _rows; row++)
        {
            int index = row + _scroll;
            bool used = index < count;
            if (_buttons[row].gameObject.activeSelf != used) _buttons[row].gameObject.SetActive(used);
            if (!used) continue;

            string label = Label(index);
            UIKit.SetLabel(_buttons[row], index == Selected ? "<color=" + UIKit.GoldHex + ">" + label + "</color>" : label);
            UIKit.SetIcon(_icons[row], RowIcon?.Invoke(index));
            if (RowTint != null) _buttons[row].image.color = RowTint(index);
        }
    }

    void Click(int row)
    {
        int index = row + _scroll;
        // A row past the end can only be hit before the next Refresh hides it.
        if (index >= Count()) return;
        Selected = index;
        OnSelect?.Invoke(index);
        Refresh();
    }
}
