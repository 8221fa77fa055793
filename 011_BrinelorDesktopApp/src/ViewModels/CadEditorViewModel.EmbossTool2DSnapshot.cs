/*
 * Declares three nested types of the editor view model: a record that bundles one pattern editor's
 * identifiers, panel, editor and delegates, a mutable session holding the state of a 2D emboss
 * editing pass, and an immutable snapshot of that state. The session keeps items, rings and ids
 * behind setters that bump a private version counter. Its Key is computed from those three lists
 * and cached against that version, so it is rebuilt only after one of them is reassigned. Hist and
 * Fut hold snapshots that capture the same lists together with Sel and From.
 */
namespace Brinelor.Desktop.App.ViewModels
{
    public sealed partial class CadEditorViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        /// <summary>
        /// Positional record, so all members are fixed at construction. The delegates carry the
        /// behaviour: Values returns a Dictionary of parameter values, SetValues accepts a
        /// read-only dictionary, EditFace maps values to a string, and TargetFace maps values plus
        /// a string to a string.
        /// </summary>
        private sealed record PatternEditorHost(
            string Prefix,
            string Subject,
            System.Guid InstanceId,
            TemplateSettingsViewModel Panel,
            DoorSignImportEditorViewModel Editor,
            System.Func<System.Collections.Generic.Dictionary<string,
            TorviNia.Core.Templates.TemplateParameterValue>> Values,
            System.Action<System.Collections.Generic.IReadOnlyDictionary<string,
            TorviNia.Core.Templates.TemplateParameterValue>> SetValues,
            System.Action<string> Changed,
            System.Func<System.Collections.Generic.IReadOnlyDictionary<string,
            TorviNia.Core.Templates.TemplateParameterValue>,
            string> EditFace,
            System.Func<System.Collections.Generic.IReadOnlyDictionary<string,
            TorviNia.Core.Templates.TemplateParameterValue>,
            string,
            string> TargetFace,
            System.Func<string, string> PatternField,
            System.Collections.Generic.IReadOnlyList<string> Faces,
            System.Func<string, string> FaceName,
            System.Action<System.Func<string>> SetNote,
            string TabId);

        /// <summary>
        /// Init-only required members fix the session's identity at creation, while the settable
        /// members change while it is in use.
        /// </summary>
        private sealed class EmbossTool2DSession
        {
            /// <summary>
            /// Incremented by each assignment to Items, Rings or Ids; Key compares against it to
            /// decide whether its cached value is stale.
            /// </summary>
            private int _version;
            /// <summary>
            /// Null until Key is first read; afterwards it pairs the computed key with the version
            /// it was built for.
            /// </summary>
            private (int Version, string Key)? _key;
            public required long Ck { get; init; }

            public required System.Guid Sid { get; init; }

            public required long Sk { get; init; }

            public required (System.Guid Scene, long Snapshot) Owner { get; init; }

            public required string Mode { get; init; }

            /// <summary>
            /// Starts empty rather than null, so the crop key can be computed on a fresh session.
            /// </summary>
            private System.Collections.Generic.IReadOnlyList<TorviNia.Core.Templates.CookieCutterItem> _items = System.Array.Empty<TorviNia.Core.Templates.CookieCutterItem>();
            public System.Collections.Generic.IReadOnlyList<TorviNia.Core.Templates.CookieCutterItem> Items
            {
                get
                {
                    return _items;
                }
                set
                {
                    _items = value;
                    // Bumps the version even when the same list is assigned again. Changing a
                    // list's contents in place does not bump it, so the cached Key would stay as
                    // it was.
                    _version++;
                }
            }

            private System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>> _rings = System.Array.Empty<System.Collections.Generic.IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>>();
            public System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>> Rings
            {
                get
                {
                    return _rings;
                }
                set
                {
                    _rings = value;
                    _version++;
                }
            }

            private System.Collections.Generic.IReadOnlyList<string> _ids = System.Array.Empty<string>();
            public System.Collections.Generic.IReadOnlyList<string> Ids
            {
                get
                {
                    return _ids;
                }
                set
                {
                    _ids = value;
                    _version++;
                }
            }

            public string From { get; set; }

            /// <summary>
            /// Defaults to an empty string, while From, RefFrom and Sel start as null until
            /// assigned.
            /// </summary>
            public string RefName { get; set; } = "";

            public System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>> Ref { get; set; }

            public string RefFrom { get; set; }

            public int Count0 { get; set; }

            public CookieCutterCanvasTool Tool { get; set; }

            public string Sel { get; set; }

            public CookieCutterNodeRef? Node { get; set; }

            public int N { get; set; }

            public string Base { get; set; } = "";

            public CookieCutterWorldRect? View { get; set; }

            public System.Collections.Generic.IReadOnlyList<TorviNia.Core.Templates.CookieCutterItem> SyncItems { get; set; } = System.Array.Empty<TorviNia.Core.Templates.CookieCutterItem>();

            /// <summary>
            /// Get-only, so callers change its contents instead of replacing the list.
            /// </summary>
            public System.Collections.Generic.List<TorviNia.Core.Templates.CookieCutterPoint> Pts { get; } = new System.Collections.Generic.List<TorviNia.Core.Templates.CookieCutterPoint>();

            /// <summary>
            /// A new snapshot record can be added here and in Fut without copying the lists it
            /// refers to.
            /// </summary>
            public System.Collections.Generic.List<EmbossTool2DSnapshot> Hist { get; } = new System.Collections.Generic.List<EmbossTool2DSnapshot>();

            public System.Collections.Generic.List<EmbossTool2DSnapshot> Fut { get; } = new System.Collections.Generic.List<EmbossTool2DSnapshot>();

            public EmbossTool2DDrag Drag { get; set; }

            public EmbossTool2DGeo Geo { get; set; }

            public System.Collections.Generic.IReadOnlyList<TorviNia.Geometry.Templates.CookieCutter.CookieCutterRingOverlap> Overlaps { get; set; } = System.Array.Empty<TorviNia.Geometry.Templates.CookieCutter.CookieCutterRingOverlap>();

            /// <summary>
            /// Worked example: a new session reads Key at version 0 and stores (0, key). Setting
            /// Items raises the version to 1, so the next read sees a mismatch, recomputes from all
            /// three lists and stores (1, newKey).
            /// </summary>
            public string Key
            {
                get
                {
                    if (_key is { } cached && cached.Version == _version)
                    {
                        return cached.Key;
                    }

                    // Builds the key from the backing fields together with the current version, so
                    // one cache entry covers all three lists.
                    this._key = (_version, TorviNia.Core.Templates.EmbossToolParameterResolver.CropKey(_items, _rings, _ids));
                    return this._key.Value.Key;
                }
            }
        }

        /// <summary>
        /// Record equality compares its list members by reference, so two snapshots with equal
        /// contents in different list instances are not equal.
        /// </summary>
        private sealed record EmbossTool2DSnapshot(System.Collections.Generic.IReadOnlyList<TorviNia.Core.Templates.CookieCutterItem> Items, System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<TorviNia.Core.Templates.CookieCutterPoint>> Rings, System.Collections.Generic.IReadOnlyList<string> Ids, string Sel, string From, string Label);
    }
}
