/*
 * Builds Chinese quota messages from daily and per-model quota records, treating reserved uses as
 * already spent. Format joins the daily line with the structure and parameter lines, and every
 * line's count comes from Remaining.
 */
using TorviNia.AiServer.Contracts;
namespace Brinelor.Desktop.AiCad;
public static class AiCadQuotaText
{
    public static string Format(
        CadUnifiedQuota daily,
        CadUnifiedModelQuota? model = null)
    {
        var text = "今日可新建模型：" +
                   Remaining(daily.Allowance, daily.Charged,
                       daily.Reserved, daily.IsUnlimited);
        // Without a model quota the text is only the daily line.
        if (model is not null)
        {
            text += "\n" + Structure(model) + "\n" +
                    Parameters(model);
        }

        return text;
    }

    public static string Structure(
        CadUnifiedModelQuota model)
    {
        return "本模型 AI 修改剩余：" +
               Remaining(model.StructureAllowance,
                   model.StructureCharged,
                   model.StructureReserved,
                   model.IsUnlimited);
    }

    public static string Parameters(
        CadUnifiedModelQuota model)
    {
        return "本模型参数修改剩余：" +
               Remaining(model.ParameterAllowance,
                   model.ParameterCharged,
                   model.ParameterReserved,
                   model.IsUnlimited);
    }

    public static int StructureRemaining(
        CadUnifiedModelQuota model)
    {
        // Gives the same clamped count as the text, whatever the unlimited flag says: allowance 5,
        // charged 3, reserved 4 gives 0.
        return Math.Max(0,
            model.StructureAllowance -
            model.StructureCharged -
            model.StructureReserved);
    }

    private static string Remaining(
        int limit, int used, int reserved,
        bool unlimited)
    {
        // Unlimited wins over any counts passed in.
        if (unlimited)
        {
            return "不限次数";
        }

        // Allowance 10, used 6, reserved 2 gives "2 次".
        return $"{Math.Max(0, limit - used - reserved)} 次";
    }
}
public sealed record AiCadQuotaReading(
    string Text,
    CadUnifiedModelQuota Model);
