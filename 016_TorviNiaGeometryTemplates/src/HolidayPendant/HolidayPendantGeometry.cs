using System.Numerics;
using Clipper2Lib;

namespace TorviNia.Geometry.Templates.HolidayPendant;

/// @brief 1 つの物理部品（ピース）の表現（UI のバッジ描画用）
/// @param Lo 長さ方向の下限（mm、パス座標の始点からの距離）
/// @param Hi 長さ方向の上限
/// @param LoC 下限が閉（剛体の連続性で囲まれた）か
/// @param HiC 上限が閉か
/// @param State 状態キー
/// @param Worst 最も影響のある稼働軌道の状態キー
/// @param Items 同一長さ区間に重なる足（本体）一覧（右側面 2D 展開図用）
/// @param By ピースを分割した可動体の名前
/// @param Jv 区切りの反対側にある関節の値（連続性の参照線用）
/// @param Joint その物理部品の関節一覧（ウインドウ描画用）
/// @param Cut0 下限側の境界が稼働軌道の境界で決まるか
/// @param Cut1 上限側の境界が稼働軌道の境界で決まるか
public sealed record HolidayPendantPiece(
    double Lo, double Hi, bool LoC, bool HiC, string State, string Worst,
    IReadOnlyList<HolidayPendantBodyAt> Items, IReadOnlyList<string> By,
    IReadOnlyList<(double Lo, double Hi, bool IsHook, bool Guard)> Jv, string Joint,
    bool Cut0 = false, bool Cut1 = false)
{
    /// @brief 退化した点ピース（境界の刻み）か
    public bool Point => Lo == Hi;
}

/// @brief ステップ 1 つ分の境界維持状態
/// @param Key 固定状態属性
/// @param State 状態キー
/// @param Segments 構成したピース一覧
public sealed record HolidayPendantStep(
    string Key, double SA, double SB, IReadOnlyList<HolidayPendantPiece> Segments,
    string State, string Label);

/// @brief 状態ごとに組む状態集合の軌道
public sealed class HolidayPendantPath
{
    /// @brief 状態キー
    public required string State { get; init; }

    /// @brief 評価する接触状態の対象
    public string Target { get; init; } = "ok";

    /// @brief 固定部品の配置（鎖環と状態に依存しない部品）
    public IReadOnlyList<HolidayPendantSlab> Slabs { get; init; } = Array.Empty<HolidayPendantSlab>();

    /// @brief 評価する体（コライダ）
    public IReadOnlyList<HolidayPendantBody2> Bodies { get; init; } = Array.Empty<HolidayPendantBody2>();

    /// @brief 物理部品（ピース）一覧
    public IReadOnlyList<HolidayPendantPiece> Physical { get; init; } = Array.Empty<HolidayPendantPiece>();

    /// @brief 穴を発行する関節。状態ごとにベースが移る物理部品の境界で指定する
    public HolidayPendantHole Hole { get; init; }

    /// @brief 連結させつつ曲げる平面と原点
    public (double X, double Y) Axis { get; init; }

    /// @brief 指定したステップの管理地点。整定の制御条件に使う
    public double? SA { get; init; }

    /// @brief 指定したステップの管理地点。整定の制御条件に使う
    public double? SB { get; init; }

    /// @brief 鎖輪中心線半長（垂直位置の整定に使う鎖上限）
    public double Lc { get; init; }

    /// @brief フックの外延半長（鎖端から穴までの距離）
    public double ELc { get; init; }

    /// @brief 状態ごとの境界維持状態
    public IReadOnlyDictionary<string, HolidayPendantStep> Steps { get; init; }
        = new Dictionary<string, HolidayPendantStep>();

    /// @brief 評価する軌道上での全接触状態
    public Func<double, HolidayPendantRelation> Evaluate { get; init; }

    /// @brief 状態集合の軌道が成立しうるかと、満たしていない理由
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}

/// @brief 軌道上の指定ステップ・位置での状態
/// @param Step ステップのキー
/// @param S 長さ方向の位置
/// @param State 状態キー
/// @param Items その位置にある足（本体）一覧
public sealed record HolidayPendantPathAt(
    string Step, double? S, string State, IReadOnlyList<HolidayPendantBodyAt> Items,
    string Joint, string? Title, string Target, string? Label);
