/*
 * Unit tests for the Core library that run in-process. Where storage is involved, each test uses
 * its own temporary folder from TestFiles. They cover licence states and limits, registration
 * codes, file fingerprints, JSON encoding, normalised boxes, revision-draft versions, page
 * selection for analysis, rule-based detection with saved settings, resumable table search and
 * visual page comparison. Several tests call one object repeatedly to check state it keeps between
 * calls: the licence clock, the table-search store and the comparison navigation's revision
 * number.
 */
using System.Security.Cryptography;
using System.Text;
using JalriZa.Core;
using Xunit;

namespace JalriZa.Tests;

public class CoreTests
{
    [Fact]
    public void LicenceGivesSixMonthTrialThenLimitsToTenPages()
    {
        using var files = new TestFiles();
        // Licensing keeps its state in a LocalStore under the fresh temporary root, so the first
        // Status call reports a trial.
        var licensing = new Licensing(new LocalStore(files.Root));
        var start = DateTimeOffset.UtcNow;
        Assert.Equal("trial", licensing.Status(start).Mode);
        // Six months and one day after the first call is just past the trial, which gives limited
        // mode.
        var later = licensing.Status(start.AddMonths(6).AddDays(1));
        Assert.Equal("limited", later.Mode);
        // In limited mode a 10-page A4 document of 595 by 842 points passes. Eleven pages throws,
        // and so does a one-page document given 15001 as its last value.
        later.Require(new DocumentInfo(10, 595, 842));
        Assert.Throws<InvalidOperationException>(() => later.Require(new DocumentInfo(11, 595, 842)));
        Assert.Throws<InvalidOperationException>(() => later.Require(new DocumentInfo(1, 595, 842, "text", 15001)));
        // A clock set back behind the last time seen limits use even inside the trial.
        Assert.Equal("limited", licensing.Status(start).Mode);
    }

    [Fact]
    public void RegistrationCodeIsRefusedWithoutItsKey()
    {
        // The payload is a well-formed base64 JSON grant naming key k1. With an empty key table
        // Verify must still throw InvalidDataException, just as it must for text that is not an
        // RL1 code at all.
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Encode(new LicenseGrant(1, "JalriZa", "k1",
            Guid.NewGuid().ToString(), "annual", "Holder", 1, 2))));
        Assert.Throws<InvalidDataException>(() => Licensing.Verify($"RL1.{payload}.AAAA", new Dictionary<string, string>()));
        Assert.Throws<InvalidDataException>(() => Licensing.Verify("not a code", new Dictionary<string, string>()));
    }

    [Fact]
    public async Task FingerprintIsLowercaseSha256OfTheFile()
    {
        using var files = new TestFiles();
        File.WriteAllText(files.Path("a.txt"), "JalriZa");
        // The expected hash is computed from the same UTF-8 bytes, since WriteAllText writes UTF-8
        // without a byte order mark by default.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("JalriZa"))),
            await LocalStore.Fingerprint(files.Path("a.txt")));
    }

    [Fact]
    public void JsonUsesCamelCaseKeepsTextAndRefusesNull()
    {
        // Property names come out in camelCase, the derived Valid property is written too, whole
        // numbers have no fraction and 0.5 keeps its decimal.
        Assert.Equal("{\"x\":0,\"y\":0,\"width\":1,\"height\":0.5,\"valid\":true}", Json.Encode(new Box(0, 0, 1, 0.5)));
        Assert.Contains("遮蔽", Json.Encode(new { text = "遮蔽" }));
        // A JSON null for a record type throws InvalidDataException instead of returning null.
        Assert.Throws<InvalidDataException>(() => Json.Decode<Box>("null"));
    }

    [Fact]
    public void BoxValidityAndUnion()
    {
        // Validity needs positive size inside the unit square. Here 0.5 + 0.5 reaches exactly 1
        // and passes, 0.6 + 0.5 = 1.1 fails, and zero width fails.
        Assert.True(new Box(0.5, 0.5, 0.5, 0.5).Valid);
        Assert.False(new Box(0.6, 0, 0.5, 0.5).Valid);
        Assert.False(new Box(0, 0, 0, 0.5).Valid);
        // The union runs from the smallest corner (0, 0) to the farthest edges: x reaches 0.25 +
        // 0.25 = 0.5 and y reaches 0.5 + 0.25 = 0.75.
        Assert.Equal(new Box(0, 0, 0.5, 0.75), Box.Union([new Box(0, 0, 0.25, 0.25), new Box(0.25, 0.5, 0.25, 0.25)]));
    }

    [Fact]
    public void UnknownExtractionVersionGivesDraftFormatOne()
    {
        var hash = new string('a', 64);
        // Unknown extraction gives draft format 1, while WordControlsV1 gives format 3, and that
        // draft must also pass Validate.
        Assert.Equal(1, RevisionDraft.Empty(hash, TextExtractionVersion.Unknown).Version);
        var known = RevisionDraft.Empty(hash, TextExtractionVersion.WordControlsV1);
        Assert.Equal(3, known.Version);
        known.Validate();
    }

    [Fact]
    public void AnalyseButtonCoversThePagesNotYetDone()
    {
        // After a first run: page 1 done, page 2 failed, page 3 never reached, page 4 removed.
        var job = new Job { Pages = [new(0, [], Analyzed: true), new(1, [], Analyzed: true, NeedsRetry: true), new(2, []), new(3, [], Removed: true)] };
        // Indexes are zero-based: Resume picks index 1, marked for retry, and index 2, never
        // analysed. It skips the done index 0 and the removed index 3.
        Assert.Equal([1, 2], AnalysisSelection.Pages(job, AnalysisScope.Resume));
    }

    [Fact]
    public void StampTextIsCheckedWithTheSavedDetectionKinds()
    {
        using var files = new TestFiles();
        var store = new LocalStore(files.Root);
        // With default settings the stamp line yields one name match. After saving settings whose
        // Kinds hold only email, the same text yields nothing, so RulesOnly follows the saved
        // kinds.
        Assert.Equal(["name"], Detection.RulesOnly([TextLine.Unit("stamp", "核閱 姓名：陳大文")], store.LoadSettings()).Select(m => m.Kind));
        store.SaveSettings(store.LoadSettings() with { Kinds = ["email"] });
        Assert.Empty(Detection.RulesOnly([TextLine.Unit("stamp", "核閱 姓名：陳大文")], store.LoadSettings()));
    }

    [Fact]
    public async Task TableSearchResumesRetriesFailedPagesAndForgetsThemAfterRestart()
    {
        using var files = new TestFiles();
        var store = new LocalStore(files.Path("store"));
        var fingerprint = new string('b', 64);
        var searched = new List<int>();
        // The delegate records every page it is asked for and throws only on the first request for
        // page 1, so each run's visits can be checked.
        Task<PdfTableCandidatePage> Search(NativePdfTableSelection request, CancellationToken token)
        {
            searched.Add(request.Page);
            if (request.Page == 1 && searched.Count(p => p == 1) == 1) throw new IOException("worker failed");
            return Task.FromResult(new PdfTableCandidatePage(fingerprint, request.Page, 3, []));
        }
        var search = new PdfTableSearchStore(store);
        // The first run excludes page 2, so only pages 0 and 1 are searched. Page 1's failure is
        // kept as a failed entry and page 2 is listed as excluded.
        var first = await PdfTableSearch.Run("a.pdf", fingerprint, 3, search, Search, null, [2], false, default);
        Assert.Equal([0, 1], searched);
        Assert.True(first.Entries.Single(e => e.Page == 1).Failed);
        Assert.Equal([2], first.ExcludedPages);

        // Resuming without the retry flag searches only page 2, the page not yet done, and page 1
        // stays failed.
        var resumed = await PdfTableSearch.Run("a.pdf", fingerprint, 3, search, Search, null, null, false, default);
        Assert.Equal([0, 1, 2], searched);
        Assert.True(resumed.Entries.Single(e => e.Page == 1).Failed);

        // With the retry flag set, failed page 1 is requested a second time, and this time the
        // delegate answers it.
        await PdfTableSearch.Run("a.pdf", fingerprint, 3, search, Search, null, null, true, default);
        Assert.Equal([0, 1, 2, 1], searched);

        // Resetting the state for this fingerprint clears the saved search entries, so Read finds
        // nothing.
        new PdfTableStateStore(store).Resetting(fingerprint, () => { });
        Assert.Null(search.Read(new NativePdfTableSelection(fingerprint, 0), 3));
    }

    [Fact]
    public void VisualPairReplacesUnpairedPagesAndRefusesStaleRevision()
    {
        string before = new('c', 64), after = new('d', 64);
        // Both documents have two pages. Page 0 pairs exactly with page 0, while before page 1 and
        // after page 1 are each left unpaired.
        var result = new VisualComparisonResult(1, before, after, 2, 2, 1200, 8, [
            new(new(0, 0, "exact"), "same-preview", 0, 1, false, []),
            new(new(1, null, "unpaired"), "unpaired", null, null, false, [[0, 0, 1, 1]]),
            new(new(null, 1, "unpaired"), "unpaired", null, null, false, [[0, 0, 1, 1]])]);
        var navigation = new VisualComparisonNavigation(result);
        // For these two-page documents, index 1 is accepted with either flag value and index 2 is
        // refused.
        Assert.True(navigation.Go(1, true) && navigation.Go(1, false));
        Assert.False(navigation.Go(2, true));
        // The revision is captured before Apply. The manual pairing of before page 1 with after
        // page 1 then replaces both unpaired entries, leaving two.
        var request = navigation.PairRequest();
        var revision = navigation.Revision;
        var pair = new VisualPairComparison(request, new(new(1, 1, "manual"), "within-tolerance", 0, 4, false, []));
        navigation.Apply(pair, revision);
        Assert.Equal(2, navigation.Pages.Length);
        Assert.Equal("manual", navigation.Selected!.Pair.Alignment);
        // Applying again with the captured revision throws IOException, since the earlier Apply
        // made that revision stale.
        Assert.Throws<IOException>(() => navigation.Apply(pair, revision));
    }

    [Fact]
    public void VisualComparisonMarksChangedBlocks()
    {
        // The raster is 32 by 16 pixels at four RGBA bytes each, for a 100 by 50 page, and every
        // byte is zero.
        var a = new ComparisonPixels(32, 16, 100, 50, new byte[32 * 16 * 4]);
        var changed = new byte[32 * 16 * 4];
        // (5 * 32 + 20) * 4 = 720, which is the first byte of the pixel at x 20, y 5.
        changed[(5 * 32 + 20) * 4] = 255;
        var difference = VisualComparison.Compare(a, a with { Rgba = changed }, new(0, 0, "ordered"));
        Assert.Equal("changed", difference.Kind);
        Assert.Equal(1, difference.ChangedPixels);
        // The changed pixel at x 20 of 32 lies in the right half, and the region [0.5, 0, 0.5, 1]
        // is that half at full height, in page fractions.
        Assert.Equal([0.5, 0, 0.5, 1], difference.Regions.Single());
        Assert.Equal("within-tolerance", VisualComparison.Compare(a, a, new(0, 0, "ordered")).Kind);
        // Changing a single byte must change the signature.
        Assert.NotEqual(a.Signature(), (a with { Rgba = changed }).Signature());
    }
}
