/*
 * Defines GroupFlags, the bit values for the int that UnsafeNativeMethods.setFlags passes to the
 * bridge.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Collections;
using Rhino.PlugIns;
using DrawColor = System.Drawing.Color;
using GuidList = System.Collections.Generic.List<System.Guid>;

/// <summary>
/// Each value is a distinct power of two, so flags combine with | and must be cast to int for
/// setFlags. The largest, 524288, fits easily in the default int. The enum sits outside any
/// namespace, so it is reached by its bare name.
/// </summary>
internal enum GroupFlags
{
    luxGROUP_NO_COLLAPSE = 1, // Do not collapse this group.
    luxGROUP_EXPANDED = 2, // Show the expanded group in the GUI.
    luxGROUP_MERGED_GROUP = 4, // Merge this group with the parent.
    luxGROUP_MERGED_PARTS = 8, // Merge parts of this group with the parent
    luxGROUP_HAS_ANIMATION = 16, // The group has an animation.
    luxGROUP_UPDATE_MODE = 32, // 0=Reload mode, 1=Update mode
    luxGROUP_UPDATE_TRANSFORM_MODE = 64, // 0=Keep position, 1=Reset position
    luxGROUP_UPDATE_MERGE = 128, // Merge this group
    luxGROUP_LOCAL_TRANSFORM_TEXTURE = 256, // This is an local transform texture
    luxGROUP_KEEP_EMPTY = 512, // Do not delete this group even if it is empty
    luxGROUP_REMOVE_UNUSED_OBJECTS = 1024, // After having removed unused objects  - remove this group too
    luxGROUP_DELETED = 2048, // This group has been deleted
    luxGROUP_LOCKED = 4096, // This group has been protected
    luxGROUP_PROCESSED = 8192, // This group has been processed in path traversal of tree
    luxGROUP_HIDDEN = 16384, // If set, this group and all its descendants will be skipped during export
    luxGROUP_REMOVE_UNUSED_GROUPS = 32768, // Remove groups without any objects during export
    luxGROUP_BODY = 65536, // This is a fixed body
    luxGROUP_SCENE_SET = 131072, // This group is not allowed to have materials (but geometry is allowed)
    luxGROUP_HAS_CENTER = 262144, // This group has the center param (and should be used for export)
    luxGROUP_HIDDEN_SCENE_SET = 524288 // This group is a set and should not be exported (but is so during lrs import)
}
