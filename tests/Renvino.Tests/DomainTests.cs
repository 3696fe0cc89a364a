/*
 * Unit tests for the domain layer: the ribbon markup parser and glyph scales, the built-in
 * catalogs, side settings validation and layout metrics, consumption and unit conversion, printer
 * matching and compatibility rules, the lite test-centre workflow, validated profile identity, and
 * the typesetting shadow adapter. Each test class calls static entry points or builds a small
 * object and asserts exact results, so the expected values here act as the contract those types
 * must keep. Only the shadow adapter tests share state: they reuse the font fixture's metrics and
 * profile.
 */
using Renvino.Domain.Models;
using Renvino.Domain.Printing;
using Renvino.Domain.Text;
using Renvino.Domain.Typesetting;
using Renvino.Typesetting.V2;

namespace Renvino.Tests;

/// <summary>
/// Covers how inline markup sets each glyph's scale kind, splits two-line forms into groups,
/// switches writing mode for horizontal segments and keeps the caller's defaults.
/// </summary>
public class RibbonMarkupTests
{
    /// <summary>
    /// Every test in this class parses with Vertical mode and no two-line direction unless it calls
    /// the parser directly, so the results show what the markup itself changes.
    /// </summary>
    private static ParsedRibbonText Parse(string text) =>
        RibbonTextMarkupParser.Parse(text, WritingMode.Vertical, TwoLineDirection.None);

    /// <summary>
    /// Joins the glyph characters of one group back into a string, so a whole group can be compared
    /// with one expected text.
    /// </summary>
    private static string Text(IEnumerable<StyledRibbonGlyph> glyphs) => new(glyphs.Select(glyph => glyph.Character).ToArray());

    [Fact]
    public void Parse_ShrinksAndEnlargesInlineMarkup()
    {
        // Angle brackets mark shrunk text and braces mark enlarged text, and the markup characters
        // themselves never reach the glyphs.
        var parsed = Parse("<주식회사> {플}로랩");

        var group = Assert.Single(parsed.Groups);
        Assert.Equal("주식회사 플로랩", Text(group));
        // In "주식회사 플로랩" the glyphs at indices 0 to 3 are the shrunk word, index 4 is the space,
        // index 5 is the enlarged syllable and index 6 is back to Normal.
        Assert.All(group.Take(4), glyph => Assert.Equal(RibbonGlyphScaleKind.Shrink, glyph.ScaleKind));
        Assert.Equal(RibbonGlyphScaleKind.Enlarge, group[5].ScaleKind);
        Assert.Equal(RibbonGlyphScaleKind.Normal, group[6].ScaleKind);
        Assert.Equal(TwoLineDirection.None, parsed.TwoLineDirection);
        // Plain markup with no two-line form and no horizontal segment leaves Segments null.
        Assert.Null(parsed.Segments);
    }

    [Fact]
    public void Parse_TwoLineFormsSplitIntoGroupsReadRightToLeft()
    {
        // The first part of the bracket joins the text before it and the second part joins the
        // text after it, which gives "축대표" and "이사님". Segments then hold the text before, the
        // two-line form and the text after, three in all.
        var plain = Parse("축[대표,이사]님");
        Assert.Equal(["축대표", "이사님"], plain.Groups.Select(Text));
        Assert.Equal(TwoLineDirection.RightToLeft, plain.TwoLineDirection);
        Assert.Equal(3, plain.Segments!.Count);
        Assert.True(plain.Segments[1].IsTwoLine);

        // Full-width brackets and the full-width comma parse the same as their ASCII forms.
        var fullWidth = Parse("축［대표，이사］님");
        Assert.Equal(plain.Groups.Select(Text), fullWidth.Groups.Select(Text));

        // Shrink markup around a two-line form passes the Shrink kind on to the glyphs of both
        // groups.
        var shrunk = Parse("<[대표,이사]>");
        Assert.Equal(["대표", "이사"], shrunk.Groups.Select(Text));
        Assert.All(shrunk.Groups.SelectMany(group => group), glyph => Assert.Equal(RibbonGlyphScaleKind.Shrink, glyph.ScaleKind));
    }

    [Fact]
    public void Parse_HorizontalSegmentAloneTurnsTheSideHorizontal()
    {
        // Semicolons mark a horizontal segment. When it is the whole input, the whole side becomes
        // Horizontal and no segments are kept.
        var alone = Parse(";ABC;");
        Assert.Equal(WritingMode.Horizontal, alone.WritingMode);
        Assert.Null(alone.Segments);
        Assert.Equal("ABC", Text(Assert.Single(alone.Groups)));

        // When mixed with vertical text, the side stays Vertical and the space becomes its own
        // segment worth 0.5 spacer units. The space is left out of the glyph text, which gives
        // "축ABC".
        var mixed = Parse("축 ;ABC;");
        Assert.Equal(WritingMode.Vertical, mixed.WritingMode);
        Assert.Equal([WritingMode.Vertical, WritingMode.Vertical, WritingMode.Horizontal], mixed.Segments!.Select(segment => segment.WritingMode));
        Assert.Equal(0.5, mixed.Segments![1].SpacerUnits);
        Assert.Equal("축ABC", Text(Assert.Single(mixed.Groups)));
    }

    [Fact]
    public void Parse_BlankLinesAndEmptyInputKeepTheDefaults()
    {
        // A blank line between lines is dropped, so two groups remain. The writing mode and
        // two-line direction passed in are kept as they are.
        var lines = RibbonTextMarkupParser.Parse("축\r\n\r\n발전", WritingMode.Rotated, TwoLineDirection.LeftToRight);
        Assert.Equal(["축", "발전"], lines.Groups.Select(Text));
        Assert.Equal(WritingMode.Rotated, lines.WritingMode);
        Assert.Equal(TwoLineDirection.LeftToRight, lines.TwoLineDirection);

        // Input made only of whitespace, and null input, both give no groups rather than an error,
        // and the default mode is still reported.
        var empty = RibbonTextMarkupParser.Parse("  ", WritingMode.Horizontal, TwoLineDirection.LeftToRight);
        Assert.Empty(empty.Groups);
        Assert.Equal(WritingMode.Horizontal, empty.WritingMode);
        Assert.Empty(RibbonTextMarkupParser.Parse(null!, WritingMode.Vertical, TwoLineDirection.None).Groups);
    }

    [Fact]
    public void ResolveScale_FollowsTheScaleKindWithAFloor()
    {
        // The two arguments act as percents: with 60 and 130, Shrink gives 0.6, Enlarge gives 1.3
        // and Normal ignores both and gives 1.
        Assert.Equal(0.6m, new StyledRibbonGlyph('a', RibbonGlyphScaleKind.Shrink).ResolveScale(60m, 130m));
        Assert.Equal(1.3m, new StyledRibbonGlyph('a', RibbonGlyphScaleKind.Enlarge).ResolveScale(60m, 130m));
        Assert.Equal(1m, new StyledRibbonGlyph('a', RibbonGlyphScaleKind.Normal).ResolveScale(60m, 130m));
        // A shrink percent of 0 is raised to the floor of 0.01, so a glyph never scales to
        // nothing.
        Assert.Equal(0.01m, new StyledRibbonGlyph('a', RibbonGlyphScaleKind.Shrink).ResolveScale(0m, 130m));
    }
}

/// <summary>
/// Checks the built-in size presets, character tools and hanja entries: their default values,
/// unique ids and labels.
/// </summary>
public class CatalogTests
{
    [Fact]
    public void SizePresets_DefaultIsFlorap38AndEveryEntryMatchesItsDeclaredLength()
    {
        // The default preset's sender side is 38 mm wide and 350 mm long.
        var preset = RibbonSizePresetCatalog.Default;
        Assert.Equal("플로랩 감열 38mm", preset.Name);
        Assert.Equal(38m, preset.Sender.TotalWidthMm);
        Assert.Equal(350m, preset.Sender.TotalLengthMm);
        // There are 18 built-in entries numbered 1 to 18 in order, and each entry's side lengths
        // must add up to its declared combined length.
        Assert.Equal(Enumerable.Range(1, 18), RibbonSizePresetCatalog.BuiltIn.Select(entry => entry.Number));
        Assert.All(RibbonSizePresetCatalog.BuiltIn, entry => Assert.True(entry.MatchesDeclaredCombinedLength, entry.Preset.Name));
        // Name lookup ignores surrounding spaces and letter case. A blank name, or a size that no
        // preset has, is not found.
        Assert.True(RibbonSizePresetCatalog.ContainsName("  관엽 90MM "));
        Assert.False(RibbonSizePresetCatalog.ContainsName(" "));
        Assert.False(RibbonSizePresetCatalog.ContainsName("관엽 95mm"));
    }

    [Fact]
    public void BuiltInRibbonPresetCatalog_HoldsTheSamePresets()
    {
        // Both catalogs must expose the same default and the same presets in the same order.
        Assert.Equal(RibbonSizePresetCatalog.Default, BuiltInRibbonPresetCatalog.Default);
        Assert.Equal(RibbonSizePresetCatalog.BuiltIn.Select(entry => entry.Preset), BuiltInRibbonPresetCatalog.All);
    }

    [Fact]
    public void CharacterTools_InsertSpecialCharactersAsIsAndWrapTheRestInShrinkMarkup()
    {
        // Special characters are inserted bare, while titles and shrink phrases come wrapped in
        // angle-bracket shrink markup, which the parser then turns into Shrink glyphs.
        var corp = CharacterToolCatalog.BuiltIn.Single(entry => entry.Id == "builtin-symbol-corp");
        Assert.Equal("㈜", corp.InsertText);
        Assert.Equal("특수문자", corp.KindLabel);
        Assert.Equal("기본", corp.SourceLabel);
        var title = CharacterToolCatalog.BuiltIn.Single(entry => entry.Id == "builtin-title-president");
        Assert.Equal("<대표이사>", title.InsertText);
        Assert.Equal("직함", title.KindLabel);
        var shrink = CharacterToolCatalog.BuiltIn.Single(entry => entry.Id == "builtin-shrink-corporation");
        Assert.Equal("<주식회사>", shrink.InsertText);
        Assert.Equal("축소 문구", shrink.KindLabel);
        // SourceLabel follows IsBuiltIn, so the same entry with IsBuiltIn false is labelled as a
        // user entry.
        Assert.Equal("사용자", (corp with { IsBuiltIn = false }).SourceLabel);
        // Ids must not repeat, because entries are looked up by id with Single.
        Assert.Equal(CharacterToolCatalog.BuiltIn.Count, CharacterToolCatalog.BuiltIn.Select(entry => entry.Id).Distinct().Count());
    }

    [Fact]
    public void HanjaDictionary_MapsOccasionWordsToHanja()
    {
        var entry = HanjaDictionaryCatalog.BuiltIn.Single(item => item.Hangul == "축개업");
        Assert.Equal("祝開業", entry.Hanja);
        Assert.Equal("경조사어", entry.Category);
        Assert.Equal("기본", entry.SourceLabel);
        // Every built-in hanja id carries the "builtin-" prefix, and the ids are unique.
        Assert.All(HanjaDictionaryCatalog.BuiltIn, item => Assert.StartsWith("builtin-", item.Id));
        Assert.Equal(HanjaDictionaryCatalog.BuiltIn.Count, HanjaDictionaryCatalog.BuiltIn.Select(item => item.Id).Distinct().Count());
    }
}

/// <summary>
/// Covers validation of a whole document and of each side, the printable area derived from the
/// settings, and consumption and dot conversion for a printer profile.
/// </summary>
public class RibbonDocumentTests
{
    [Fact]
    public void Validate_PrefixesEachSideAndMeasuresTheLayout()
    {
        var document = new RibbonDocument();
        // A new document starts out valid.
        Assert.Empty(document.Validate());
        document.Sender.Settings.TotalWidthMm = 0m;
        // Each side's errors are prefixed with that side's label. A width of 0 breaks two rules,
        // because the lace sum is then no longer less than the width.
        Assert.Equal(["보내는 분: 리본 너비는 0보다 커야 합니다.", "보내는 분: 좌우 레이스의 합은 리본 너비보다 작아야 합니다."], document.Validate());

        // Printable width is 50 - 11 - 9 = 30 mm, and content length is 500 - 100 - 50 = 350 mm.
        // The layout metrics keep the totals, these two results and both margins.
        var settings = new RibbonSideSettings { TotalWidthMm = 50m, LaceLeftMm = 11m, LaceRightMm = 9m, TotalLengthMm = 500m, TopMarginMm = 100m, BottomMarginMm = 50m };
        Assert.Equal(30m, settings.PrintableWidthMm);
        Assert.Equal(350m, settings.ContentLengthMm);
        Assert.Equal(new RibbonLayoutMetrics(50m, 30m, 500m, 350m, 100m, 50m), RibbonLayoutMetrics.From(settings));
    }

    [Fact]
    public void SideSettings_ReportEveryRuleAndEnsureValidThrowsThemJoined()
    {
        var settings = new RibbonSideSettings
        {
            TotalLengthMm = 0m,
            TopMarginMm = -1m,
            LaceLeftMm = -1m,
            LaceRightMm = 60m,
            ShrinkPercent = 0m,
            FillWidthPercent = 101m,
        };
        // Every broken rule is reported in a fixed order, not just the first. FillWidthPercent 101
        // is out of its -100 to 100 range.
        var errors = settings.Validate();
        Assert.Equal(
        [
            "세로 길이는 0보다 커야 합니다.",
            "상단·하단 여백은 음수일 수 없습니다.",
            "상단·하단 여백의 합은 세로 길이보다 작아야 합니다.",
            "레이스 값은 음수일 수 없습니다.",
            "좌우 레이스의 합은 리본 너비보다 작아야 합니다.",
            "문자 비율 값은 0보다 커야 합니다.",
            "넓게 강도는 -100부터 100 사이여야 합니다.",
        ], errors);
        // With laces wider than the ribbon and zero length, the derived sizes come out as 0 rather
        // than negative.
        Assert.Equal(0m, settings.PrintableWidthMm);
        Assert.Equal(0m, settings.ContentLengthMm);
        // EnsureValid throws one InvalidOperationException whose message is the Validate list
        // joined with Environment.NewLine. Default settings pass without throwing.
        var exception = Assert.Throws<InvalidOperationException>(settings.EnsureValid);
        Assert.Equal(string.Join(Environment.NewLine, errors), exception.Message);
        new RibbonSideSettings().EnsureValid();
    }

    [Fact]
    public void Consumption_AddsTheMachineAllowanceAndUnitsFollowTheFeedScale()
    {
        var document = new RibbonDocument();
        // The combined estimate for the default document on this profile is 1080 mm, and this
        // includes the machine allowance.
        Assert.Equal(1080m, RibbonConsumptionEstimator.EstimateCombinedMm(document, PrinterProfileCatalog.FourBarcode2054Tf));

        var converter = new RibbonUnitConverter(PrinterProfileCatalog.FourBarcode2054Tf);
        // Horizontally, 50 mm becomes 400 dots and 203 dots becomes 25.4 mm, so X uses 203 dots
        // per inch.
        Assert.Equal(400, converter.MmToDotsX(50m));
        // Vertically the feed scale makes 50 mm into 408 dots instead of 400, and 408 dots
        // converts back to 50 mm once rounded to one decimal.
        Assert.Equal(408, converter.MmToDotsY(50m));
        Assert.Equal(25.4m, converter.DotsToMmX(203));
        Assert.Equal(50m, decimal.Round(converter.DotsToMmY(408), 1));
    }
}

/// <summary>
/// Covers matching queue names to known printer profiles, screening out virtual queues, job
/// allowances, and the lite compatibility and cutter assessments.
/// </summary>
public class PrinterPolicyTests
{
    [Fact]
    public void DevicePolicy_MatchesKnownModelsAndSkipsVirtualQueues()
    {
        // A queue counts as virtual if its name, driver or port matches. The port " file: " shows
        // that padding and case are ignored.
        Assert.True(PrinterDevicePolicy.IsVirtual("Microsoft Print to PDF"));
        Assert.True(PrinterDevicePolicy.IsVirtual("Label", "Microsoft XPS Document Writer"));
        Assert.True(PrinterDevicePolicy.IsVirtual("Label", null, " file: "));
        Assert.False(PrinterDevicePolicy.IsVirtual("Xprinter XP-D4604B", "Xprinter", "USB001"));

        // Normalizing removes the hyphen and uppercases the name, so model names match however
        // they are typed.
        Assert.Equal("XPD4604B", PrinterDevicePolicy.Normalize("xp-d4604b"));
        Assert.Same(PrinterProfileCatalog.FourBarcode2054Tf, PrinterDevicePolicy.MatchKnown("4B-2054TF"));
        Assert.Same(PrinterProfileCatalog.FourBarcode2054Tf, PrinterDevicePolicy.MatchKnown("Label", "NuriPrint 2054"));
        // A copy suffix in parentheses still matches, and the model without its last letter
        // matches the same profile.
        Assert.Same(PrinterProfileCatalog.XprinterXpD4604b, PrinterDevicePolicy.MatchKnown("Xprinter XP-D4604B (복사 1)"));
        Assert.Same(PrinterProfileCatalog.XprinterXpD4604b, PrinterDevicePolicy.MatchKnown("XP-D4604"));
        // A numbered suffix or a PDF suffix stops the match, so these queues fall back to no known
        // profile.
        Assert.Null(PrinterDevicePolicy.MatchKnown("XP-D4604 #2"));
        Assert.Null(PrinterDevicePolicy.MatchKnown("XP-D4604B PDF"));
        Assert.Same(PrinterProfileCatalog.XprinterXpD4604b, PrinterProfileCatalog.MatchWindowsQueue("Xprinter XP-D4604B"));

        // An unknown queue gets a system-driver profile: its id is the queue name with a
        // "system-driver-" prefix, it prints through GDI and it has no cutter.
        var system = PrinterDevicePolicy.ForSystemDriver("Office");
        Assert.Equal("system-driver-Office", system.Id);
        Assert.Equal(PrinterOutputBackend.WindowsGdi, system.OutputBackend);
        Assert.False(system.SupportsCutter);
    }

    [Fact]
    public void JobLayout_ConvertsAllowancesAndCorrectsTheSenderOffset()
    {
        var xprinter = PrinterProfileCatalog.XprinterXpD4604b;
        // For this profile the start allowance is 40 dots, the end allowance is 0 and the feed
        // after printing is 240 dots.
        Assert.Equal(40, PrinterJobLayout.StartAllowanceDots(xprinter));
        Assert.Equal(0, PrinterJobLayout.EndAllowanceDots(xprinter));
        Assert.Equal(240, PrinterJobLayout.PostPrintFeedDots(xprinter));
        // The expected value subtracts both arguments from 0 and adds 0.5, which gives 0.15 mm.
        // The other profile gives 2 mm with both arguments at 0.
        Assert.Equal(0m - 0.25m - 0.1m + 0.5m, PrinterJobLayout.SenderPreRotationOffsetMm(xprinter, 0.25m, 0.1m));
        Assert.Equal(2m, PrinterJobLayout.SenderPreRotationOffsetMm(PrinterProfileCatalog.FourBarcode2054Tf, 0m, 0m));
    }

    /// <summary>
    /// The rows are assessed in the parser's order of checks: the fourth row's name contains "TSPL"
    /// yet gets ZPL, because an earlier name check wins. A row that only says it is a label or
    /// courier printer gets Unknown plus GDI. A queue that matches nothing gets Unknown alone.
    /// </summary>
    [Theory]
    [InlineData("4BARCODE 4B-2054TF", LitePrinterFamily.KnownRenvinoRibbon, new[] { LiteProtocolCandidate.Tspl })]
    [InlineData("Xprinter POS-80", LitePrinterFamily.PosReceiptCandidate, new[] { LiteProtocolCandidate.EscPos, LiteProtocolCandidate.WindowsGdi })]
    [InlineData("ZDesigner TSPL emulation", LitePrinterFamily.ShippingLabelCandidate, new[] { LiteProtocolCandidate.Zpl, LiteProtocolCandidate.WindowsGdi })]
    [InlineData("Xprinter XP-DT108B LABEL", LitePrinterFamily.ShippingLabelCandidate, new[] { LiteProtocolCandidate.Tspl, LiteProtocolCandidate.WindowsGdi })]
    [InlineData("택배 송장", LitePrinterFamily.ShippingLabelCandidate, new[] { LiteProtocolCandidate.Unknown, LiteProtocolCandidate.WindowsGdi })]
    [InlineData("Office Laser", LitePrinterFamily.Unknown, new[] { LiteProtocolCandidate.Unknown })]
    public void Compatibility_ChecksQueueNamesInItsOrder(string queue, LitePrinterFamily family, LiteProtocolCandidate[] protocols)
    {
        var assessment = LitePrinterCompatibility.Assess(queue);
        Assert.Equal(family, assessment.Family);
        Assert.Equal(protocols, assessment.ProtocolCandidates);
        // No assessment may auto-send, not even for the known ribbon model, and each one requires
        // validation through a file first.
        Assert.False(assessment.CanAutoSend);
        Assert.True(assessment.RequiresFileOnlyValidation);
    }

    /// <summary>
    /// A blank queue name is refused with ArgumentException rather than assessed as Unknown.
    /// </summary>
    [Fact]
    public void Compatibility_RefusesABlankQueue() =>
        Assert.Throws<ArgumentException>(() => LitePrinterCompatibility.Assess(" "));

    [Fact]
    public void LiteProfiles_MatchQueuesAndKeepTheCutterClosedWithoutAVerifiedCutter()
    {
        // Queue matching ignores case and accepts extra words such as a port suffix. An unrelated
        // name matches nothing.
        Assert.Same(LitePrinterProfileCatalog.XprinterXpDt108b, LitePrinterProfileCatalog.MatchQueue("xprinter xp-dt108b label (USB)"));
        Assert.Same(LitePrinterProfileCatalog.XprinterXpD4604b, LitePrinterProfileCatalog.MatchQueue("Xprinter XP-D4604B"));
        Assert.Null(LitePrinterProfileCatalog.MatchQueue("Zebra"));

        // An unknown printer reports Unknown, a known model without a cutter reports NotAvailable,
        // and neither may turn on automatic cut.
        var unknown = LitePrinterProfileCatalog.AssessAutoCutter("Zebra");
        Assert.Equal(LiteAutoCutterStatus.Unknown, unknown.Status);
        Assert.False(unknown.CanEnableAutomaticCut);
        var known = LitePrinterProfileCatalog.AssessAutoCutter("Xprinter XP-DT108B LABEL");
        Assert.Equal(LiteAutoCutterStatus.NotAvailable, known.Status);
        Assert.False(known.CanEnableAutomaticCut);
    }
}

/// <summary>
/// Covers the ordered test-centre workflow: one current step at a time, failures that block later
/// steps, and the checks made when a session is created.
/// </summary>
public class LiteTestCenterTests
{
    [Fact]
    public void Workflow_PassesStepsInOrderUntilComplete()
    {
        // The queue name is trimmed, and a new session starts at Preflight.
        var workflow = new LiteTestCenterWorkflow(" Xprinter ", 38m, LiteProtocolCandidate.Tspl);
        Assert.Equal("Xprinter", workflow.PrinterQueueName);
        Assert.Equal(LiteTestCenterStep.Preflight, workflow.Snapshot.CurrentStep);
        // Passing any step other than the current one throws, so steps cannot be skipped.
        Assert.Throws<InvalidOperationException>(() => workflow.Pass(LiteTestCenterStep.Connection));

        // Passing each step in OrderedSteps order completes the workflow, and every note is stored
        // trimmed.
        foreach (var step in LiteTestCenterWorkflow.OrderedSteps)
        {
            workflow.Pass(step, " ok ");
        }

        var snapshot = workflow.Snapshot;
        Assert.True(snapshot.IsComplete);
        Assert.Null(snapshot.CurrentStep);
        Assert.All(snapshot.Steps, step => Assert.Equal("ok", step.Note));
        // Once the workflow is complete there is no current step, so any further Pass throws.
        Assert.Throws<InvalidOperationException>(() => workflow.Pass(LiteTestCenterStep.FinalOneMeter));
    }

    [Fact]
    public void Workflow_FailedStepStaysCurrentUntilRetriedAndPassed()
    {
        var workflow = new LiteTestCenterWorkflow("Xprinter", 45m, LiteProtocolCandidate.EscPos);
        // A failure needs a note that is not blank, and Retry is only allowed on a step that has
        // failed.
        Assert.Throws<ArgumentException>(() => workflow.Fail(LiteTestCenterStep.Preflight, " "));
        Assert.Throws<InvalidOperationException>(() => workflow.Retry(LiteTestCenterStep.Preflight));

        // A failed step stays current and keeps its trimmed note. The step after it stays Locked.
        workflow.Fail(LiteTestCenterStep.Preflight, " 용지폭 다름 ");
        var failed = workflow.Snapshot.Steps[0];
        Assert.Equal(LiteTestStepStatus.Failed, failed.Status);
        Assert.Equal("용지폭 다름", failed.Note);
        Assert.Equal(LiteTestCenterStep.Preflight, workflow.Snapshot.CurrentStep);
        Assert.Equal(LiteTestStepStatus.Locked, workflow.Snapshot.Steps[1].Status);

        workflow.Retry(LiteTestCenterStep.Preflight);
        // Retry puts the step back to Ready with a null second field and an empty note, and then
        // Pass moves on to Connection.
        Assert.Equal(new LiteTestStepSnapshot(LiteTestCenterStep.Preflight, LiteTestStepStatus.Ready, null, ""), workflow.Snapshot.Steps[0]);
        workflow.Pass(LiteTestCenterStep.Preflight);
        Assert.Equal(LiteTestCenterStep.Connection, workflow.Snapshot.CurrentStep);
    }

    /// <summary>
    /// The rows show three ways a session is refused: a blank queue, a 50 mm width or an Unknown
    /// protocol. Widths of 38 and 45 are accepted in the other tests. ThrowsAny also accepts
    /// subclasses of ArgumentException.
    /// </summary>
    [Theory]
    [InlineData(" ", 38, LiteProtocolCandidate.Tspl)]
    [InlineData("Xprinter", 50, LiteProtocolCandidate.Tspl)]
    [InlineData("Xprinter", 38, LiteProtocolCandidate.Unknown)]
    public void Workflow_RefusesUnsupportedSessions(string queue, int widthMm, LiteProtocolCandidate protocol) =>
        Assert.ThrowsAny<ArgumentException>(() => new LiteTestCenterWorkflow(queue, widthMm, protocol));
}

/// <summary>
/// Covers how a validated profile id is derived and when a stored profile counts as matching the
/// current printer.
/// </summary>
public class LiteValidatedProfileTests
{
    [Fact]
    public void Identity_IsStableAcrossCaseAndSpacingAndChangesWithTheWidth()
    {
        var id = LiteValidatedProfileIdentity.Create("Xprinter XP-DT108B", "Xprinter", "11.8", LiteProtocolCandidate.Tspl, 38m);
        // The id is "lite-" followed by 20 lowercase hex characters.
        Assert.Matches("^lite-[0-9a-f]{20}$", id);
        // Case and surrounding spaces in the queue and driver, and trailing zeros in the width, do
        // not change the id. A different width does change it, and a blank queue throws.
        Assert.Equal(id, LiteValidatedProfileIdentity.Create(" xprinter xp-dt108b ", "XPRINTER ", "11.8", LiteProtocolCandidate.Tspl, 38.000m));
        Assert.NotEqual(id, LiteValidatedProfileIdentity.Create("Xprinter XP-DT108B", "Xprinter", "11.8", LiteProtocolCandidate.Tspl, 45m));
        Assert.Throws<ArgumentException>(() => LiteValidatedProfileIdentity.Create(" ", "", "", LiteProtocolCandidate.Tspl, 38m));
    }

    [Fact]
    public void Matches_OnlyTrustedProfilesOfTheSameQueueDriverAndWidth()
    {
        var profile = new LiteValidatedPrinterProfile
        {
            Id = "lite-1",
            DisplayName = "XP-DT108B",
            PrinterQueueName = "Xprinter XP-DT108B",
            DriverName = "Xprinter",
            DriverVersion = "11.8",
            Protocol = LiteProtocolCandidate.Tspl,
            RibbonWidthMm = 38m,
            ValidatedAt = DateTimeOffset.UnixEpoch,
            TestPatternVersion = "imagestrip-1",
        };
        // The queue and driver are compared without regard to case. The driver version and the
        // width must match exactly.
        Assert.True(profile.Matches("XPRINTER XP-DT108B", "xprinter", "11.8", 38m));
        Assert.False(profile.Matches("Xprinter XP-DT108B", "Xprinter", "11.9", 38m));
        Assert.False(profile.Matches("Xprinter XP-DT108B", "Xprinter", "11.8", 45m));
        // A profile marked Stale never matches, even when every field agrees, while the default
        // status does match.
        Assert.False((profile with { Status = LiteValidatedProfileStatus.Stale }).Matches("Xprinter XP-DT108B", "Xprinter", "11.8", 38m));
    }
}

/// <summary>
/// Covers the shadow adapter that turns ribbon side settings into a V2 layout plan, using the
/// shared font fixture.
/// </summary>
public class ShadowAdapterTests : IClassFixture<UnBatang>
{
    private readonly UnBatang _font;

    public ShadowAdapterTests(UnBatang font) => _font = font;

    [Fact]
    public void CreatePlan_LaysOutTheSideInsideItsLaces()
    {
        // The settings are copied from the default preset's occasion side, with the same lace on
        // both edges.
        var preset = RibbonSizePresetCatalog.Default.Occasion;
        var settings = new RibbonSideSettings
        {
            TotalWidthMm = preset.TotalWidthMm,
            TotalLengthMm = preset.TotalLengthMm,
            TopMarginMm = preset.TopMarginMm,
            BottomMarginMm = preset.BottomMarginMm,
            LaceLeftMm = preset.LaceMm,
            LaceRightMm = preset.LaceMm,
        };
        var plan = new TypesettingV2ShadowAdapter(_font.Metrics).CreatePlan("祝開業", settings, _font.Profile);

        Assert.Equal(new SizeUm(38_000, 350_000), plan.CanvasUm);
        // The canvas is 38 by 350 mm. A 10 mm lace on each side leaves 18 mm of width, and margins
        // of 100 and 50 mm leave 200 mm of length starting at y 100 mm. All values are in
        // micrometres.
        Assert.Equal(new RectUm(10_000, 100_000, 18_000, 200_000), plan.PrintableRectUm);
        // The layout profile id lists canvas width, length, both margins and both laces in
        // micrometres, followed by further fields.
        Assert.Equal("renvino-ribbon-v2:38000:350000:100000:50000:10000:10000:54:0:compact", plan.LayoutProfileId);
        Assert.Equal(["祝", "開", "業"], plan.GlyphPlacements.Select(placement => placement.Grapheme));
        Assert.All(plan.GlyphPlacements, placement =>
        {
            // Every glyph cell must lie fully inside the printable rectangle: x from 10000 to
            // 28000 and y from 100000 to 300000, each minus the cell size.
            Assert.InRange(placement.CellRectUm.X, 10_000, 28_000 - placement.CellRectUm.Width);
            Assert.InRange(placement.CellRectUm.Y, 100_000, 300_000 - placement.CellRectUm.Height);
        });
    }

    [Fact]
    public void CreatePlan_RefusesInvalidSettingsWithTheirMessage()
    {
        // Invalid settings stop plan creation with the same message that Validate would give for
        // the broken rule.
        var exception = Assert.Throws<InvalidOperationException>(() =>
            new TypesettingV2ShadowAdapter(_font.Metrics).CreatePlan("祝", new RibbonSideSettings { SpacingPercent = 0m }, _font.Profile));
        Assert.Equal("문자 비율 값은 0보다 커야 합니다.", exception.Message);
    }
}
