/*
 * Shows one shared tooltip box under a hovered element after a 450 ms delay, and switches icon
 * tints between idle and hover colors. Attach registers pointer enter, leave and down callbacks on
 * each target. Enter schedules Show, while leave and down call Hide, which cancels any pending
 * show and hides the box. Icons are remembered together with their idle color functions so Retint
 * can reapply those colors after a theme change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    /// 아이콘 버튼용 말풍선 툴팁 — 450ms 뒤에 표시한다.
    /// 버튼별 Tooltip 대신 하나의 박스를 대상 아래에 띄운다.
    public class Tip
    {
        readonly VisualElement _root;
        readonly VisualElement _box;
        readonly Label _label;
        IVisualElementScheduledItem _pending;

        public Tip(VisualElement root)
        {
            _root = root;
            _box = new VisualElement();
            _box.AddToClassList("tip");
            // Both box and label ignore picking, so they never receive pointer events or block
            // elements beneath them.
            _box.pickingMode = PickingMode.Ignore;
            _label = new Label();
            _label.AddToClassList("tip-text");
            _label.pickingMode = PickingMode.Ignore;
            _box.Add(_label);
            _box.style.display = DisplayStyle.None;
            _root.Add(_box);
        }

        /// 테마를 바꾸면 아이콘 기본색을 새 팔레트로 다시 입힌다.
        public void Retint()
        {
            // Each stored idle function is called again, so defaults read from Theme pick up the
            // new palette while fixed colors stay as given.
            foreach (var (icon, idle) in _tinted)
                if (icon != null) icon.Tint = idle();
        }

        readonly List<(Icon icon, Func<Color> idle)> _tinted = new List<(Icon, Func<Color>)>();

        /// <summary>
        /// A fixed color is wrapped in a lambda that returns that same value, so only omitted
        /// colors follow Theme on Retint.
        /// </summary>
        public void Attach(VisualElement target, string text, Icon icon = null, Color? idle = null, Color? hover = null)
            => Attach(target, text, icon,
                idle.HasValue ? (() => idle.Value) : () => Theme.ToolIcon,
                hover.HasValue ? (() => hover.Value) : () => Theme.ToolIconHover);

        /// 주어진 기본·호버 색 함수를 색을 입힐 때마다 다시 읽는다 (Retint 포함).
        public void Attach(VisualElement target, string text, Icon icon, Func<Color> idle, Func<Color> hover)
        {
            // The idle tint is set right away and the icon is remembered for Retint; entries are
            // never removed from the list.
            if (icon != null) { icon.Tint = idle(); _tinted.Add((icon, idle)); }

            target.RegisterCallback<PointerEnterEvent>(_ =>
            {
                if (icon != null) icon.Tint = hover();
                Show(target, text);
            });
            target.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                if (icon != null) icon.Tint = idle();
                Hide();
            });
            // Pressing hides the tip but leaves the icon in its hover tint until the pointer
            // leaves.
            target.RegisterCallback<PointerDownEvent>(_ => Hide());
        }

        void Show(VisualElement target, string text)
        {
            // Pausing the previous scheduled show means only the most recently entered target can
            // have its tip appear.
            _pending?.Pause();
            _pending = _root.schedule.Execute(() =>
            {
                _label.text = text;
                var b = target.worldBound;
                var rb = _root.worldBound;
                // The left edge sits at the target's horizontal center and the top 4 px below its
                // bottom edge, both relative to the root.
                float x = b.center.x - rb.x;
                float y = b.yMax - rb.y + 4f;
                _box.style.display = DisplayStyle.Flex;
                _box.style.left = x;
                _box.style.top = y;
                // 오른쪽·아래로 밀리면 안쪽으로 보정 (크기를 잰 다음 프레임)
                _box.schedule.Execute(() =>
                {
                    float w = _box.resolvedStyle.width, h = _box.resolvedStyle.height;
                    // Width and height are only known after layout, so this check runs later; a
                    // box spilling past the root's right edge minus 4 px is shifted left, but
                    // never past 4.
                    if (x + w > rb.width - 4f) _box.style.left = Mathf.Max(4f, rb.width - 4f - w);
                    // A box overflowing the bottom is moved above the target, ending 4 px above
                    // its top edge, and clamped at 4.
                    if (y + h > rb.height - 4f) _box.style.top = Mathf.Max(4f, b.yMin - rb.y - 4f - h);
                }).ExecuteLater(1);
            }).StartingIn(450);
        }

        void Hide()
        {
            // Pausing cancels a show still waiting out its delay; the box is hidden either way.
            _pending?.Pause();
            _box.style.display = DisplayStyle.None;
        }
    }
}
