/*
 * Builds several wall runs in the given document, runs them through rebuilding, openings,
 * extension at both ends, branching, path commits, endpoint merging and templates, and reduces the
 * results to one SpatialContractResult. Each scenario first writes through a locked document and a
 * committed transaction. The checks that follow then open their own read-only open-close
 * transactions over model space. The counting helpers scan every model space object and keep those
 * whose spatial header or dimension tag names the requested run id. The file also builds an
 * erase-test fixture made of a target run and a survivor run, and reads back whether a run still
 * has entries in the wall run and imported wall id dictionaries.
 */
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Dorvarix.Cad.Core;

namespace Dorvarix.AutoCAD.Host;

internal static partial class SpatialDrawingService
{
    /// <summary>
    /// Scenarios share one database, but each gets fresh run ids and its own coordinate range: x
    /// 0–20000, 25000–35000, 40000 and up, 80000–95000 and 105000–115000. Later steps read back
    /// what earlier steps committed, so the order of calls inside each scenario matters.
    /// </summary>
    internal static SpatialContractResult RunHeadlessContractCheck(Document document)
    {
        var runId = Guid.NewGuid().ToString("N");
        // Four vertices give three segments: a 10000-long horizontal edge, a diagonal from
        // (10000,20000) to (12500,23500), and a 5000-long horizontal edge.
        var vertices = new[]
        {
            new Point3d(0, 20000, 0),
            new Point3d(10000, 20000, 0),
            new Point3d(12500, 23500, 0),
            new Point3d(17500, 23500, 0)
        };
        var run = WallRunInfo.FromVertices(runId, vertices, 150);
        // The document is locked before the transaction starts. EnsureInfrastructure runs before
        // RebuildWallRun in every such block, and the run is rebuilt with an empty opening list.
        using (document.LockDocument())
        using (var transaction = document.Database.TransactionManager.StartTransaction())
        {
            EnsureInfrastructure(document.Database, transaction);
            RebuildWallRun(document.Database, transaction, run, []);
            transaction.Commit();
        }

        CreateOpening(document, run.Segments[0], OpeningKind.Window, 2500, 1200, 1, true, "fixture-window");
        CreateOpening(document, run.Segments[2], OpeningKind.Door, 2500, 900, 1, true, "fixture-door");
        var continuation = ReadWallContinuation(document.Database, runId, prepend: false);
        ExtendWallRun(
            document,
            continuation,
            [
                continuation.Run.Vertices[^1],
                new Point3d(20000, 25000, 0)
            ]);
        var reverseContinuation = ReadWallContinuation(document.Database, runId, prepend: true);
        ExtendWallRun(
            document,
            reverseContinuation,
            [reverseContinuation.Run.Vertices[0], new Point3d(-2500, 18500, 0)]);
        // The final result expects exactly three wall entities, one distinct door opening and one
        // distinct window opening for this run.
        var finalCounts = CountSpatialObjects(document.Database, runId);
        var miterChecks = ValidateMiterExamples(150);
        // For this open run the expected value is 2, after CountWallWidthCaps subtracts two per
        // opening.
        var wallWidthCaps = CountWallWidthCaps(document.Database, runId, 150);
        var finalRun = ReadWallContinuation(document.Database, runId, false);
        var mergedEntityChecks = AreWallEntitiesJoinedPolylines(document.Database, runId, 3);
        var openingSegmentsPreserved = finalRun.Run.Vertices.Count == 6
            && finalRun.Openings.Count == 2
            && finalRun.Openings.Select(item => item.SegmentIndex).Order().SequenceEqual([1, 3]);

        // Closing the rectangle by repeating the first point gives a 6000 by 5000 loop. It passes
        // only with exactly one wall Region for the run and no polyline edge of wall-thickness
        // length.
        var closedLoopRun = WallRunInfo.FromVertices(
            Guid.NewGuid().ToString("N"),
            [new Point3d(25000, 20000, 0), new Point3d(31000, 20000, 0), new Point3d(31000, 25000, 0), new Point3d(25000, 25000, 0), new Point3d(25000, 20000, 0)],
            150);
        using (document.LockDocument())
        using (var transaction = document.Database.TransactionManager.StartTransaction())
        {
            EnsureInfrastructure(document.Database, transaction);
            RebuildWallRun(document.Database, transaction, closedLoopRun, []);
            transaction.Commit();
        }
        var closedWallRegionsMerged = CountWallRegions(document.Database, closedLoopRun.RunId) == 1
            && CountWallWidthCaps(document.Database, closedLoopRun.RunId, 150) == 0;

        // A single 10000-long segment along y=30000 carries one window. The extension below is
        // built as a branch anchored at the segment's midpoint (30000,30000) and runs up to
        // (30000,35000).
        var branchRunId = Guid.NewGuid().ToString("N");
        var branchRun = WallRunInfo.FromVertices(
            branchRunId,
            [new Point3d(25000, 30000, 0), new Point3d(35000, 30000, 0)],
            150);
        using (document.LockDocument())
        using (var transaction = document.Database.TransactionManager.StartTransaction())
        {
            EnsureInfrastructure(document.Database, transaction);
            RebuildWallRun(document.Database, transaction, branchRun, []);
            transaction.Commit();
        }
        CreateOpening(document, branchRun.Segments[0], OpeningKind.Window, 2000, 1200, 1, true, "fixture-branch-window");

        var branchContinuation = ReadWallContinuation(document.Database, branchRunId, prepend: false);
        var branchAnchor = new Point3d(30000, 30000, 0);
        ExtendWallRun(
            document,
            new WallContinuation(branchContinuation.Run, false, branchContinuation.Openings, Branch: true, branchAnchor, 0, 5000),
            [branchAnchor, new Point3d(30000, 35000, 0)]);
        var branchCounts = CountSpatialObjects(document.Database, branchRunId);
        var probeContinuation = TryFindWallContinuationAlongSegment(
            document.Database,
            new Point3d(27500, 28000, 0),
            new Point3d(27500, 32000, 0),
            25);
        var graphMappings = ValidateWallGraphTopology(document.Database, branchRunId, 3, [1, 1, 1, 3], 1);

        var multiSegmentRunId = Guid.NewGuid().ToString("N");
        var multiSegmentRun = WallRunInfo.FromVertices(
            multiSegmentRunId,
            [new Point3d(105000, 30000, 0), new Point3d(115000, 30000, 0)],
            150);
        using (document.LockDocument())
        using (var transaction = document.Database.TransactionManager.StartTransaction())
        {
            EnsureInfrastructure(document.Database, transaction);
            RebuildWallRun(document.Database, transaction, multiSegmentRun, []);
            transaction.Commit();
        }
        // The committed vertical path at x=110000 from y=25000 to 35000 crosses the 105000–115000
        // run at (110000,30000). It is validated against different expected values than the branch
        // case.
        CommitWallPath(
            document,
            null,
            null,
            [new Point3d(110000, 25000, 0), new Point3d(110000, 35000, 0)],
            150);
        var materializedGraphMappings = ValidateWallGraphTopology(document.Database, multiSegmentRunId, 4, [1, 1, 1, 1, 4], 0);
        // The window count confirms that branching from the run kept its single window.
        var graphGestureChecks = graphMappings
            && materializedGraphMappings
            && branchCounts.WindowOpenings == 1
            && probeContinuation is not null
            && probeContinuation.Branch
            && probeContinuation.AnchorPoint.DistanceTo(new Point3d(27500, 30000, 0)) <= 0.01;

        // The two collinear runs are 5000 apart, between x=85000 and x=90000. Only the second run
        // gets a window.
        var firstMergeRunId = Guid.NewGuid().ToString("N");
        var firstMergeRun = WallRunInfo.FromVertices(
            firstMergeRunId,
            [new Point3d(80000, 20000, 0), new Point3d(85000, 20000, 0)],
            150);
        var secondMergeRunId = Guid.NewGuid().ToString("N");
        var secondMergeRun = WallRunInfo.FromVertices(
            secondMergeRunId,
            [new Point3d(90000, 20000, 0), new Point3d(95000, 20000, 0)],
            150);
        using (document.LockDocument())
        using (var transaction = document.Database.TransactionManager.StartTransaction())
        {
            EnsureInfrastructure(document.Database, transaction);
            RebuildWallRun(document.Database, transaction, firstMergeRun, []);
            RebuildWallRun(document.Database, transaction, secondMergeRun, []);
            transaction.Commit();
        }
        CreateOpening(document, secondMergeRun.Segments[0], OpeningKind.Window, 2500, 1200, 1, true, "fixture-merge-window");
        // The first run is read at its end (prepend false) and the second at its start (prepend
        // true). The merge path joins exactly those two endpoints.
        var firstMergeContinuation = ReadWallContinuation(document.Database, firstMergeRun.RunId, false);
        var secondMergeContinuation = ReadWallContinuation(document.Database, secondMergeRun.RunId, true);
        MergeWallRunsAtEndpoints(
            document,
            firstMergeContinuation,
            secondMergeContinuation,
            [firstMergeRun.Vertices[^1], secondMergeRun.Vertices[0]]);
        var mergedSurvivorRun = ReadWallContinuation(document.Database, firstMergeRun.RunId, false);
        bool mergedSourceDeleted;
        // This transaction only reads and is never committed. The second run counts as deleted
        // when its id is no longer indexed.
        using (var mergedSourceTransaction = document.Database.TransactionManager.StartOpenCloseTransaction())
        {
            mergedSourceDeleted = !TryReadIndexedWallRun(
                document.Database,
                mergedSourceTransaction,
                secondMergeRun.RunId,
                out _);
        }
        // The merged survivor must have three segments: the first run, the bridge and the second
        // run. Its single opening must now belong to the first run id, and no wall entity may
        // remain tagged with the second run id.
        var mergeChecks = mergedSurvivorRun.Run.Segments.Count == 3
            && mergedSurvivorRun.Openings.Count == 1
            && mergedSurvivorRun.Openings[0].RunId == firstMergeRun.RunId
            && mergedSourceDeleted
            && CountSpatialObjects(document.Database, secondMergeRun.RunId).WallEntities == 0;

        var templateRun = WallRunInfo.FromVertices(
            Guid.NewGuid().ToString("N"),
            TemplateVertices("l-top-left", new Point3d(40000, 30000, 0), 10000, 8000),
            150);
        using (document.LockDocument())
        using (var transaction = document.Database.TransactionManager.StartTransaction())
        {
            EnsureInfrastructure(document.Database, transaction);
            RebuildWallRun(document.Database, transaction, templateRun, []);
            CreateInteriorDimensions(document.Database, transaction, templateRun);
            transaction.Commit();
        }

        // Every catalog template, placed at the origin, must have at least five points, end within
        // Epsilon of its start, and have no edge of Epsilon length or shorter. Any failure makes
        // the whole check false.
        var templateTopologyPreserved = templateRun.IsClosed && templateRun.Segments.Count == 6
            && WallTemplateCatalog.Choices.All(choice =>
            {
                var vertices = TemplateVertices(choice.TemplateId, Point3d.Origin, 10000, 8000);
                if (vertices.Count < 5
                    || vertices[0].DistanceTo(vertices[^1]) > Epsilon
                    || vertices.Zip(vertices.Skip(1), (start, end) => start.DistanceTo(end)).Any(length => length <= Epsilon))
                {
                    return false;
                }

                var candidateRun = WallRunInfo.FromVertices($"template-{choice.TemplateId}", vertices, 150);
                // For each segment, the interior face is asked to grow by 250 and to shrink by
                // 100, with the shrink floored at 250. Both results must land within 0.1 of the
                // request. For example, a face of 9700 is asked for 9950 and 9600, while a face of
                // 300 is asked for 550 and max(250, 200) = 250.
                return Enumerable.Range(0, candidateRun.Segments.Count).All(segmentIndex =>
                {
                    var current = InteriorFaceLength(candidateRun, segmentIndex);
                    var requestedLonger = AdjustRunToInteriorLength(candidateRun, segmentIndex, current + 250);
                    var requestedShorter = AdjustRunToInteriorLength(candidateRun, segmentIndex, Math.Max(250, current - 100));
                    return Math.Abs(InteriorFaceLength(requestedLonger, segmentIndex) - (current + 250)) <= 0.1
                        && Math.Abs(InteriorFaceLength(requestedShorter, segmentIndex) - Math.Max(250, current - 100)) <= 0.1;
                });
            });
        var templateDimensionsPreserved = CountWallDimensions(document.Database, templateRun.RunId) == templateRun.Segments.Count;
        // This request uses a tighter tolerance of 0.01, on the first face of the drawn template
        // lengthened by 1000.
        var firstLength = InteriorFaceLength(templateRun, 0);
        var requestedRun = AdjustRunToInteriorLength(templateRun, 0, firstLength + 1000);
        var longerFirstFaceRequested = Math.Abs(InteriorFaceLength(requestedRun, 0) - firstLength - 1000) <= 0.01;

        // The last two arguments are raw counts rather than pass/fail flags.
        return new SpatialContractResult(
            finalCounts.WallEntities == 3,
            finalCounts.DoorOpenings == 1,
            finalCounts.WindowOpenings == 1,
            miterChecks.Straight && miterChecks.Bend && miterChecks.Acute,
            wallWidthCaps == 2,
            mergedEntityChecks,
            openingSegmentsPreserved,
            closedWallRegionsMerged,
            graphGestureChecks,
            mergeChecks,
            templateTopologyPreserved,
            templateDimensionsPreserved,
            longerFirstFaceRequested,
            finalCounts.WallEntities,
            finalCounts.SymbolEntities);
    }

    /// <summary>
    /// Counts edges of the run's wall polylines whose length is within 1% of the thickness. For a
    /// thickness of 150, that means lengths from 148.5 to 151.5. Regions and non-wall entities are
    /// skipped.
    /// </summary>
    private static int CountWallWidthCaps(Database database, string runId, double thickness)
    {
        var capCount = 0;
        using (var transaction = database.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (ObjectId objectId in ModelSpace(database, transaction, OpenMode.ForRead))
            {
                if (transaction.GetObject(objectId, OpenMode.ForRead) is not Polyline polyline
                    || !TryReadSpatialHeader(polyline, out var kind, out _, out var entityRunId)
                    || kind != "wall"
                    || entityRunId != runId)
                {
                    continue;
                }

                var segmentCount = polyline.Closed ? polyline.NumberOfVertices : polyline.NumberOfVertices - 1;
                for (var segmentIndex = 0; segmentIndex < segmentCount; segmentIndex++)
                {
                    var endIndex = (segmentIndex + 1) % polyline.NumberOfVertices;
                    if (Math.Abs(polyline.GetPoint2dAt(segmentIndex).GetDistanceTo(polyline.GetPoint2dAt(endIndex)) - thickness)
                        <= thickness * 0.01)
                    {
                        capCount++;
                    }
                }
            }

            // Each opening stored for the run is counted as two such edges and subtracted from the
            // total.
            var openingCount = ReadOpenings(database, transaction, runId).Count;
            return capCount - (openingCount * 2);
        }
    }

    /// <summary>
    /// Returns false as soon as any wall entity of the run is not a closed Polyline, for example a
    /// Region or an open polyline. Otherwise it passes only when the count matches exactly, so zero
    /// entities pass only when expectedCount is zero.
    /// </summary>
    private static bool AreWallEntitiesJoinedPolylines(Database database, string runId, int expectedCount)
    {
        var wallLeafCount = 0;
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        foreach (ObjectId objectId in ModelSpace(database, transaction, OpenMode.ForRead))
        {
            if (transaction.GetObject(objectId, OpenMode.ForRead) is not Entity entity
                || !TryReadSpatialHeader(entity, out var kind, out _, out var entityRunId)
                || kind != "wall"
                || entityRunId != runId)
            {
                continue;
            }

            if (entity is not Polyline { Closed: true })
            {
                return false;
            }
            wallLeafCount++;
        }

        return wallLeafCount == expectedCount;
    }

    /// <summary>
    /// Counts only Region entities tagged as walls of the run. Polylines of the same run are
    /// ignored here.
    /// </summary>
    private static int CountWallRegions(Database database, string runId)
    {
        var regionCount = 0;
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        foreach (ObjectId objectId in ModelSpace(database, transaction, OpenMode.ForRead))
        {
            if (transaction.GetObject(objectId, OpenMode.ForRead) is Region region
                && TryReadSpatialHeader(region, out var kind, out _, out var entityRunId)
                && kind == "wall"
                && entityRunId == runId)
            {
                regionCount++;
            }
        }
        return regionCount;
    }

    /// <summary>
    /// Dimensions are matched through their own wall-dimension tag and owner run id, not through
    /// the spatial header.
    /// </summary>
    private static int CountWallDimensions(Database database, string runId)
    {
        var count = 0;
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        foreach (ObjectId objectId in ModelSpace(database, transaction, OpenMode.ForRead))
        {
            if (transaction.GetObject(objectId, OpenMode.ForRead) is Entity entity
                && TryReadWallDimension(entity, out var ownerRunId, out _)
                && ownerRunId == runId)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// Uses the caller's transaction instead of opening one. An entity counts only when both its
    /// owner run id and its opening id match.
    /// </summary>
    private static int CountOpeningDimensions(Database database, Transaction transaction, string runId, string openingId)
    {
        var count = 0;
        foreach (ObjectId objectId in ModelSpace(database, transaction, OpenMode.ForRead))
        {
            if (transaction.GetObject(objectId, OpenMode.ForRead) is Entity entity
                && TryReadOpeningDimension(entity, out var ownerRunId, out var ownerOpeningId, out _)
                && ownerRunId == runId
                && ownerOpeningId == openingId)
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// A null runId counts tagged entities of every run. Every kind other than "wall" counts as a
    /// symbol. Doors and windows are tallied by distinct opening id, so a door drawn as three
    /// entities adds three symbols but only one door opening.
    /// </summary>
    internal static SpatialObjectCounts CountSpatialObjects(Database database, string? runId = null)
    {
        var walls = 0;
        var symbols = 0;
        var doorOpenings = new HashSet<string>(StringComparer.Ordinal);
        var windowOpenings = new HashSet<string>(StringComparer.Ordinal);
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        foreach (ObjectId objectId in ModelSpace(database, transaction, OpenMode.ForRead))
        {
            if (transaction.GetObject(objectId, OpenMode.ForRead) is not Entity entity
                || !TryReadSpatialHeader(entity, out var kind, out var openingId, out var entityRunId))
            {
                continue;
            }
            if (runId is not null && entityRunId != runId)
            {
                continue;
            }

            if (kind == "wall") walls++;
            else
            {
                symbols++;
                if (kind == "door") doorOpenings.Add(openingId);
                if (kind == "window") windowOpenings.Add(openingId);
            }
        }

        return new SpatialObjectCounts(walls, symbols, doorOpenings.Count, windowOpenings.Count);
    }

    /// <summary>
    /// Counts the runs present in the wall run index, whether or not any entities are drawn for
    /// them.
    /// </summary>
    internal static int CountIndexedWallRuns(Database database)
    {
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        return ReadIndexedWallRuns(database, transaction).Count;
    }

    /// <summary>
    /// Maps each indexed run id to its canonical graph signature. ToDictionary throws if two
    /// indexed runs share an id under ordinal comparison.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> CaptureIndexedWallGraphSignatures(Database database)
    {
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        return ReadIndexedWallRuns(database, transaction).ToDictionary(
            run => run.RunId,
            CanonicalWallGraphSignature,
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Builds two parallel runs, each 14000 long and 4000 apart at y=120000 and y=124000. The
    /// thickness and opening sizes are passed through ToDrawingUnits. Both openings sit on segment
    /// 0 of the target run.
    /// </summary>
    internal static WallEraseAuthorityFixture CreateWallEraseAuthorityFixture(Document document)
    {
        var suffix = Guid.NewGuid().ToString("N");
        var targetRunId = $"erase-target-{suffix}";
        var survivorRunId = $"erase-survivor-{suffix}";
        var targetRun = WallRunInfo.FromVertices(
            targetRunId,
            [
                new Point3d(120_000, 120_000, 0),
                new Point3d(134_000, 120_000, 0)
            ],
            ToDrawingUnits(document.Database, 150));
        var survivorRun = WallRunInfo.FromVertices(
            survivorRunId,
            [
                new Point3d(120_000, 124_000, 0),
                new Point3d(134_000, 124_000, 0)
            ],
            ToDrawingUnits(document.Database, 150));
        var targetDoor = new OpeningInfo(
            $"erase-door-{suffix}",
            targetRunId,
            0,
            OpeningKind.Door,
            ToDrawingUnits(document.Database, 3_500),
            ToDrawingUnits(document.Database, 900),
            1,
            true,
            "erase-contract-door");
        var targetWindow = new OpeningInfo(
            $"erase-window-{suffix}",
            targetRunId,
            0,
            OpeningKind.Window,
            ToDrawingUnits(document.Database, 9_000),
            ToDrawingUnits(document.Database, 1_200),
            1,
            true,
            "erase-contract-window");
        OpeningInfo[] targetOpenings = [targetDoor, targetWindow];

        // Everything goes into one transaction. The target gets its walls with openings, opening
        // carriers, interior and opening dimensions, a stable id for segment 0 and a hosted block
        // tied to the door. The survivor gets walls, interior dimensions and a stable id but no
        // openings. Nothing is kept unless Commit is reached.
        using (document.LockDocument())
        using (var transaction = document.Database.TransactionManager.StartTransaction())
        {
            EnsureInfrastructure(document.Database, transaction);
            RebuildWallRun(document.Database, transaction, targetRun, targetOpenings);
            foreach (var opening in targetOpenings)
            {
                AppendOpeningCarriers(document.Database, transaction, targetRun.Segments[opening.SegmentIndex], opening);
            }
            CreateInteriorDimensions(document.Database, transaction, targetRun);
            CreateOpeningDimensions(document.Database, transaction, targetRun, targetOpenings);
            StoreImportedWallIds(
                document.Database,
                transaction,
                targetRun,
                new Dictionary<int, string> { [0] = $"stable-target-{suffix}" });
            AppendEraseContractHostedBlock(document.Database, transaction, targetRun, targetDoor, suffix);

            RebuildWallRun(document.Database, transaction, survivorRun, []);
            CreateInteriorDimensions(document.Database, transaction, survivorRun);
            StoreImportedWallIds(
                document.Database,
                transaction,
                survivorRun,
                new Dictionary<int, string> { [0] = $"stable-survivor-{suffix}" });
            transaction.Commit();
        }

        // ObjectId is a struct, so FirstOrDefault on an empty result yields the null id. That
        // triggers the exception instead of returning a fixture without a display entity.
        var targetEntityIds = FindManagedWallEntityIds(document.Database, targetRunId);
        var displayEntity = targetEntityIds.FirstOrDefault();
        if (displayEntity.IsNull)
        {
            throw new InvalidOperationException("ERASE 회귀용 managed wall display entity를 만들지 못했습니다.");
        }

        return new WallEraseAuthorityFixture(targetRunId, survivorRunId, displayEntity);
    }

    /// <summary>
    /// Reports, from a read-only look at the named objects dictionary, whether the run id is still
    /// present in the wall run dictionary and in the imported wall id dictionary. The two answers
    /// are independent.
    /// </summary>
    internal static WallAuthorityIndexState ReadWallAuthorityIndexState(Database database, string runId)
    {
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        var namedObjects = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
        var hasRunAuthority = DictionaryContains(namedObjects, transaction, WallRunDictionaryName, runId);
        var hasStableIds = DictionaryContains(namedObjects, transaction, ImportedWallIdDictionaryName, runId);
        return new WallAuthorityIndexState(hasRunAuthority, hasStableIds);
    }
}
