/*
 * Four layout modes: phone portrait or landscape, tablet narrow or wide.
 */
using System.Numerics;
using TorviNia.Core.Editing;
using TorviNia.Core.Exporting;
using TorviNia.Core.Models;
using TorviNia.Core.Procedural;

namespace TorviNia.Core.Layout;

public enum LayoutMode
{
    PhonePortrait,
    PhoneLandscape,
    TabletNarrow,
    TabletWide
}
