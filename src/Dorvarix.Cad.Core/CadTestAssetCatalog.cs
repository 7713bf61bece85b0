/*
 * Supplies a fixed, in-memory list of six sample asset definitions for other code to read.
 */
namespace Dorvarix.Cad.Core;

public static class CadTestAssetCatalog
{
    /// <summary>
    /// Built once by the static initializer from a collection expression, so every read returns the
    /// same list instance, typed as IReadOnlyList with no setter.
    /// </summary>
    public static IReadOnlyList<AssetDefinition> Seed { get; } =
    [
        new AssetDefinition("desk-1200", "ML_DESK_1200X600", "업무용 책상 1200", "업무", 1200, 600, "1.0.0"),
        new AssetDefinition("table-4p-1200", "ML_TABLE_4P_1200", "4인 원형 테이블", "공용", 1800, 1800, "1.0.0"),
        new AssetDefinition("retail-shelf-900", "ML_RETAIL_SHELF_900X450", "진열 선반 900", "판매", 900, 450, "1.0.0"),
        new AssetDefinition("service-counter-1200", "ML_SERVICE_COUNTER_1200X600", "서비스 카운터 1200", "서비스", 1200, 600, "1.0.0"),
        new AssetDefinition("bench-1200", "ML_BENCH_1200X450", "벤치 1200", "공용", 1200, 450, "1.0.0"),
        new AssetDefinition("clearance-1500", "ML_ACCESSIBLE_CLEAR_1500", "접근성 검토 원 1500", "검토 보조", 1500, 1500, "1.0.0"),
    ];
}
