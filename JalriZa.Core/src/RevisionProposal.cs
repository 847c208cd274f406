/*
 * Records describe a revision: the request with its text, mode and target language, the search hit
 * it was selected from, and the resulting proposal.
 */
namespace JalriZa.Core;

public record RevisionRequest(string Original, string Mode, string TargetLanguage = "") {
    public void Validate() {
        // Any failed check throws, e.g. mode "polish" with language "en", or "translate" with a
        // blank language. Text over 4800 or language over 80 characters also fails.
        if (Mode is not ("proofread" or "polish" or "translate") || string.IsNullOrWhiteSpace(Original) ||
            Original.Length > 4800 ||
            TargetLanguage is null || TargetLanguage.Length > 80 ||
            Mode == "translate" && string.IsNullOrWhiteSpace(TargetLanguage) ||
            Mode != "translate" && TargetLanguage.Length > 0 ||
            TargetLanguage.Any(char.IsControl)) {
            throw new InvalidDataException("每次改稿最多 4800 字元；翻譯須指定目標語言，其他模式不指定語言。");
        }
        // Runs only after the field checks pass, and its return value is discarded.
        DocumentRevisionProtocol.Tokens(Original, null);
    }
}

public record RevisionSelection(CaseSearchHit Source, RevisionRequest Request);

public record RevisionResult(CaseSearchHit Source, RevisionProposal Proposal);

public record RevisionSpan(int Offset, int Length);
