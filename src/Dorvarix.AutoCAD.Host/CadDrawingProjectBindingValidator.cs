/*
 * Validate turns what TryReadBindings found into a pass or a blocked result, checking in order
 * that the entries could be read, that there is exactly one, that it is in the current format, and
 * that its project and revision equal the selected ones. TryReadSingleCurrent applies the same
 * count and format checks and returns the stored ids without comparing them to any project.
 * Entries that cannot be read become invalid records instead of being dropped, so they still count
 * against the single-binding rule.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Dorvarix.Cad.Core;

namespace Dorvarix.AutoCAD.Host;

/// <summary>
/// Reads the DORVARIX import binding stored in the current drawing's named objects directly.
/// Several bindings, an old format, another project or a revision mismatch block the operation.
/// </summary>
internal static class CadDrawingProjectBindingValidator {
    /// <summary>
    /// The key text after this prefix is expected to equal the project id stored in the record.
    /// </summary>
    private const string KeyPrefix = "DORVARIX_IMPORT_";
    /// <summary>
    /// Expected as the first value of the Xrecord, and matched case-sensitively.
    /// </summary>
    private const string CurrentSchema = "dorvarix.cad.project-import.v1";

    internal static OperationResult Validate(Document document, ProjectSummary selectedProject) {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(selectedProject);
        // This fails only when the named objects dictionary itself cannot be read.
        if (!TryReadBindings(document, out var bindings)) {
            return Blocked("현재 도면의 DORVARIX 프로젝트 연결 정보를 확인하지 못했습니다.");
        }
        if (bindings.Count == 0) {
            return Blocked("현재 도면은 DORVARIX 프로젝트와 연결되지 않았습니다.");
        }
        // Invalid records are counted here, so an unreadable extra entry blocks the operation even
        // when a valid one exists.
        if (bindings.Count != 1) {
            return Blocked("현재 도면에 여러 프로젝트 또는 오래된 가져오기 이력이 섞여 있습니다. 새 도면으로 다시 가져와 주세요.");
        }

        var binding = bindings[0];
        if (!binding.IsCurrentFormat) {
            return Blocked("현재 도면의 프로젝트 연결 정보가 기존 형식이라 안전하게 확인할 수 없습니다.");
        }
        // Ids are compared ordinally, so they must match exactly, including letter case.
        if (!string.Equals(binding.ProjectId, selectedProject.ProjectId, StringComparison.Ordinal)) {
            return Blocked("현재 도면은 선택한 프로젝트가 아닌 다른 프로젝트에서 가져온 도면입니다.");
        }
        if (!string.Equals(binding.RevisionId, selectedProject.RevisionId, StringComparison.Ordinal)) {
            return Blocked("현재 도면 revision과 선택한 프로젝트의 최신 revision이 일치하지 않습니다. 승인 정본을 Pull하거나 다시 가져와 주세요.");
        }
        return new(true, "현재 도면의 프로젝트와 revision 연결을 확인했습니다.");
    }

    /// <summary>
    /// projectId is assigned before the revision check runs, so on a false return it may already
    /// hold the stored project id.
    /// </summary>
    internal static bool TryReadSingleCurrent(Document document, out string projectId, out string revisionId) {
        projectId = "";
        revisionId = "";
        // Each id is assigned inside the condition and must be non-empty; checking stops at the
        // first test that fails.
        return TryReadBindings(document, out var bindings)
            && bindings.Count == 1
            && bindings[0].IsCurrentFormat
            && (projectId = bindings[0].ProjectId) is { Length: > 0 }
            && (revisionId = bindings[0].RevisionId) is { Length: > 0 };
    }

    private static bool TryReadBindings(Document document, out IReadOnlyList<BindingRecord> bindings) {
        var records = new List<BindingRecord>();
        // bindings refers to the list being filled, and the outer catch replaces it with an empty
        // list.
        bindings = records;
        try {
            using var transaction = document.Database.TransactionManager.StartOpenCloseTransaction();
            var namedObjects = (DBDictionary)transaction.GetObject(document.Database.NamedObjectsDictionaryId, OpenMode.ForRead);
            foreach (var entry in namedObjects) {
                if (!entry.Key.StartsWith(KeyPrefix, StringComparison.Ordinal)) continue;
                // For invalid records this key text becomes the ProjectId.
                var keyProjectId = entry.Key[KeyPrefix.Length..];
                try {
                    if (transaction.GetObject(entry.Value, OpenMode.ForRead) is not Xrecord record ||
                        record.Data is null) {
                        records.Add(BindingRecord.Invalid(keyProjectId));
                        continue;
                    }
                    var values = record.Data.AsArray();
                    // Missing positions give a default TypedValue whose Value is null, so they
                    // read as empty strings.
                    var schema = values.ElementAtOrDefault(0).Value?.ToString() ?? "";
                    var projectId = values.ElementAtOrDefault(1).Value?.ToString() ?? "";
                    var revisionId = values.ElementAtOrDefault(2).Value?.ToString() ?? "";
                    // A record counts as current only if it has at least six values, an exact
                    // schema, a non-blank key id equal to the stored project id, and a non-blank
                    // revision. For example, key "DORVARIX_IMPORT_P1" storing "P1" passes this
                    // check, while storing "P2" does not.
                    var isCurrent = values.Length >= 6
                        && string.Equals(schema, CurrentSchema, StringComparison.Ordinal)
                        && !string.IsNullOrWhiteSpace(keyProjectId)
                        && string.Equals(projectId, keyProjectId, StringComparison.Ordinal)
                        && !string.IsNullOrWhiteSpace(revisionId);
                    records.Add(new(projectId, revisionId, isCurrent));
                } catch {
                    records.Add(BindingRecord.Invalid(keyProjectId));
                }
            }
            return true;
        } catch {
            bindings = [];
            return false;
        }
    }

    /// <summary>
    /// Every blocked reason gets the same closing instruction appended.
    /// </summary>
    private static OperationResult Blocked(string reason) =>
        new(false, reason + " 선택한 프로젝트 도면을 먼저 새 도면으로 가져온 뒤 커밋하거나 푸시해 주세요.");

    private sealed record BindingRecord(string ProjectId, string RevisionId, bool IsCurrentFormat) {
        /// <summary>
        /// Keeps the key's project id, sets an empty revision and marks the record as not current.
        /// </summary>
        internal static BindingRecord Invalid(string keyProjectId) => new(keyProjectId, "", false);
    }
}
