/*
 * Builds diagnostic codes from a level and a protocol name, and forwards message heads to the Core
 * resolver.
 */
using TorviNia.Core.Templates;

namespace TorviNia.Geometry.Templates.PlantClip;

/// <summary>诊断代码格式，并转出 Core 的说明文案。</summary>
public static class PlantClipText {
   /// <summary>由级别与协议名生成诊断代码。</summary>
   public static string Code(string level, string proto) {
      // The level "error" gives the prefix "C-PCL-", and any other level gives "N-PCL-".
      var sb = new System.Text.StringBuilder(
         level == "error" ? "C-PCL-" : "N-PCL-");
      for (var i = 0; i < proto.Length; i++) {
         var c = proto[i];
         // Each capital after the first character starts a hyphenated segment, so ("note",
         // "fooBar") becomes "N-PCL-FOO-BAR".
         if (char.IsUpper(c) && i > 0) {
            sb.Append('-');
         }
         sb.Append(char.ToUpperInvariant(c));
      }
      return sb.ToString();
   }

   /// <summary>返回消息的首段说明。</summary>
   public static string Head(string message) {
      return PlantClipParameterResolver.Head(message);
   }
}
