/*
 * Assigns a competitor to an ET category from their best elapsed time, license type and electric
 * flag. The result gives the category, its index, a warning and eligibility; each index equals the
 * lower bound of its time band. The checks run in a fixed order: a missing ET makes the competitor
 * ineligible, electric vehicles go to the electric class, ICCDR licenses may enter the PRO bands,
 * and every other license is kept out of PRO. ScratchClassificationProposal holds one reviewable
 * row per competitor with an Include flag.
 */
namespace Peldevik.DragRacing.Local;

internal sealed class ScratchClassificationProposal
{
    public bool Include { get; set; }
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public string Vehicle { get; set; } = "";
    public string RegistrationCategory { get; set; } = "";
    public string LicenseType { get; set; } = "";
    public bool IsElectric { get; set; }
    public double? BestEt { get; set; }
    /// <summary>
    /// Three decimals in invariant culture, so 10.5 shows as "10.500" whatever the locale; empty
    /// when there is no ET.
    /// </summary>
    public string BestEtText => BestEt.HasValue ? BestEt.Value.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) : "";
    public string ProposedCategory { get; set; } = "";
    public double Index { get; set; }
    public string Warning { get; set; } = "";
    public bool Eligible { get; set; }
}

internal sealed record ScratchClassification(string Category, double Index, string Warning, bool Eligible);

internal static class ScratchClassificationRules
{
    public const string ProA = "ET PRO A";
    public const string ProB = "ET PRO B";
    public const string ProC = "ET PRO C";
    public const string SportsmanA = "ET SPORTSMAN A";
    public const string SportsmanB = "ET SPORTSMAN B";
    public const string SportsmanC = "ET SPORTSMAN C";
    public const string SportsmanD = "ET SPORTSMAN D";
    public const string SportsmanE = "ET SPORTSMAN E";
    public const string Electric = "ET SPORTSMAN ELECTRIQUE";

    public static ScratchClassification Classify(double? bestEt, string licenseType, bool isElectric)
    {
        // A null, zero or negative time gives an empty category and Eligible false.
        if (!bestEt.HasValue || bestEt.Value <= 0)
            return new ScratchClassification("", 0, "Aucun ET valide: au moins un essai qualificatif est obligatoire.", false);

        var et = bestEt.Value;
        // Checked before the license, so an electric vehicle with an ICCDR license still lands in
        // the electric class; a time under 9.000 only adds a warning.
        if (isElectric)
        {
            var warning = et < 9.000 ? "Sous l'index electrique 9.000: avertissement, pilote autorise en series." : "";
            return new ScratchClassification(Electric, 9.000, warning, true);
        }

        if (IsIccdr(licenseType))
        {
            // Bands use strict less-than, so exactly 10.000 falls into PRO B and 11.500 or slower
            // drops to the sportsman bands.
            if (et < 9.000) return new ScratchClassification(ProA, 9.000, "Sous l'index ET PRO A 9.000: avertissement.", true);
            if (et < 10.000) return new ScratchClassification(ProA, 9.000, "", true);
            if (et < 11.000) return new ScratchClassification(ProB, 10.000, "", true);
            if (et < 11.500) return new ScratchClassification(ProC, 11.000, "", true);
            return ClassifySportsman(et, "");
        }

        // Licenses that are neither ICCDR nor a recognised sportsman type carry this warning into
        // every result below.
        var unsafeProWarning = IsSportsmanLicense(licenseType) ? "" : "Type de licence absent ou inconnu: ET PRO interdit par securite.";
        if (et < 11.500)
        {
            // Example: an empty license with 10.8 gives SPORTSMAN A, index 11.500, and both
            // warnings joined by a space.
            var warning = JoinWarnings("Temps ET PRO avec licence RCCR/journee: reclasse en ET SPORTSMAN A et autorise en series.", unsafeProWarning);
            return new ScratchClassification(SportsmanA, 11.500, warning, true);
        }

        return ClassifySportsman(et, unsafeProWarning);
    }

    public static bool IsIccdr(string licenseType)
    {
        var normalized = Normalize(licenseType);
        return normalized.Contains("ICCDR", StringComparison.Ordinal);
    }

    public static bool IsSportsmanLicense(string licenseType)
    {
        var normalized = Normalize(licenseType);
        // Substring matches, so "Journée" (normalised to "JOURNEE") is a sportsman license.
        return normalized.Contains("RCCR", StringComparison.Ordinal) ||
               normalized.Contains("JOUR", StringComparison.Ordinal) ||
               normalized.Contains("DAY", StringComparison.Ordinal);
    }

    public static bool LooksElectric(string value)
    {
        return Normalize(value).Contains("ELECTR", StringComparison.Ordinal);
    }

    private static ScratchClassification ClassifySportsman(double et, string warning)
    {
        // Exactly 12.000 falls into B; anything at or above 14.600 is E.
        if (et < 12.000) return new ScratchClassification(SportsmanA, 11.500, warning, true);
        if (et < 13.000) return new ScratchClassification(SportsmanB, 12.000, warning, true);
        if (et < 13.800) return new ScratchClassification(SportsmanC, 13.000, warning, true);
        if (et < 14.600) return new ScratchClassification(SportsmanD, 13.800, warning, true);
        return new ScratchClassification(SportsmanE, 14.600, warning, true);
    }

    private static string JoinWarnings(params string[] warnings)
    {
        // Blank parts are dropped, so a single warning has no stray spaces.
        return string.Join(" ", warnings.Where(w => !string.IsNullOrWhiteSpace(w)));
    }

    private static string Normalize(string value)
    {
        // "électrique" becomes "ELECTRIQUE", because uppercasing happens first and then the
        // accented capitals are mapped to E.
        return (value ?? "").Trim().ToUpperInvariant().Replace('É', 'E').Replace('È', 'E').Replace('Ê', 'E');
    }
}
