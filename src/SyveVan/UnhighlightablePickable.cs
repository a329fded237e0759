/*
 * Overrides both hover callbacks of CbtrPickable with empty bodies, so the pointer entering or
 * leaving causes no reaction.
 */
using Hi.Disp;
using Hi.Native;

namespace SyveVan;

public class UnhighlightablePickable : CbtrPickable
{
    public UnhighlightablePickable()
    {
    }

    public override void OnMouseEnter(ui_event_type e, DispEngine dispEngine)
    {
        // 永远不高亮
    }

    public override void OnMouseLeave(ui_event_type e, DispEngine dispEngine)
    {
    }
}
