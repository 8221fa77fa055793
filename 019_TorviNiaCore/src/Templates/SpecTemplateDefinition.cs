namespace TorviNia.Core.Templates
{
    using System;

    // ===== StencilRecordCondition =====
    //
    // Условие показа записи формы под режим.
    public sealed record StencilRecordCondition(
		string Key, string Name, string Group,
        bool Ck, bool Pr, bool Fit, bool Us)
    {
        /// <summary>
        /// Only the four lowercase mode keys match, and the match is case-sensitive. Any other
        /// string, including an empty one, yields false, so the record is never shown in an unknown
        /// mode.
        /// </summary>
        public bool In(string kind) => kind switch
        {
            "ck" => Ck,
            "pr" => Pr,
            "fit" => Fit,
            "us" => Us,
            _ => false,
        };
    }

    // ===== StencilIssueSpec =====
    //
    // Описание одной записи реестра спецификации.
    public sealed record StencilIssueSpec(
		string Code, string NativeCode,
        string Level, string Tab, string Group, string Field,
        string Tag, string Source);

    // ===== StencilBlockSpec =====
    //
    // Подставляемый блок.
    // `Key` — внутреннее имя блока.
    // `NativeCode` — подставляемое имя блока.
    // `PhraseKey` — ключ подстановки для фразы блока.
    public sealed record StencilBlockSpec(string Key, string NativeCode, string PhraseKey);

    // ===== StorageBoxBodySolution =====
    //
    // Решение модели коробки хранения.
    //
    //   Xp = RimE              -> 2*Xp по X (левый и правый бока)
    //   Yf = max(RimE, Relief) -> 1*Yf по Y (фронт)
    //   Yb = RimE              -> 1*Yb по Y (тыл)
    //
    // Полный envelope bbox:
    //   EnvelopeX = W + 2*Xp
    //   EnvelopeY = D + Yf + Yb
    //   EnvelopeZ = max(Hb, Hf)
    public sealed record StorageBoxBodySolution(
		double W, double D, double Hb, double Hf,
        double RimE, double Relief)
    {
        public double Xp => RimE;
        /// <summary>
        /// Only the front side takes Relief into account. Relief widens the front margin only when
        /// it exceeds RimE. For example, with RimE 2 and Relief 5, Yf is 5 and Yb stays 2.
        /// </summary>
        public double Yf => System.Math.Max(RimE, Relief);
        public double Yb => RimE;
        public double EnvelopeX => W + 2.0 * Xp;
        /// <summary>
        /// With D 100, Yf 5 and Yb 2, EnvelopeY is 107.
        /// </summary>
        public double EnvelopeY => D + Yf + Yb;
        /// <summary>
        /// The height is the taller of Hb and Hf, not their sum.
        /// </summary>
        public double EnvelopeZ => System.Math.Max(Hb, Hf);
    }
}
