/*
 * Holds the terms-of-use and privacy text, plus separate version and effective-date labels, as
 * compile-time string constants with no logic of their own. The heading inside the text repeats
 * both labels, so a revision has to update all three values together.
 */
namespace VenomAI.Services;

/// <summary>
/// Product terms and privacy disclosures shown before use.
/// </summary>
public static class TermsOfUse
{
    /// <summary>
    /// Because this is a const, the compiler copies the value into every assembly that reads it, so
    /// those assemblies show a new value only after they are rebuilt. It is plain text rather than
    /// a numeric version, so any ordering of two versions would be by characters, not by number.
    /// </summary>
    public const string Version = "1.0";

    /// <summary>
    /// Free-form text rather than a DateTime, so nothing here parses or validates it. It follows
    /// the same const rule: readers in other assemblies keep the old text until they are
    /// recompiled.
    /// </summary>
    public const string EffectiveDate = "9 October 2026";

    /// <summary>
    /// A raw string literal keeps every content line exactly as written, including the blank lines
    /// between sections and characters such as curly quotes and the middle dot, with no escaping.
    /// The closing quotes sit at column zero, so no leading indentation is removed. The newline
    /// after the opening quotes and the newline before the closing quotes are not part of the
    /// value, so the text starts with the heading line and ends without a trailing newline. Moving
    /// the closing quotes to the right would make every less-indented line a compile error. Adding
    /// a run of three quote characters to the text would require a longer delimiter.
    /// </summary>
    public const string Document = """
VENOM COPILOT — TERMS OF USE
Version 1.0 · Effective 9 October 2026

1. PROVIDER AND ACCEPTANCE
Venom Copilot is developed and provided by Harbor Lane Software. These terms govern your use of the Venom Copilot application and its related features. You accept these terms only by selecting “I Agree” in the application after you have had an opportunity to read them. Installing or launching the application by itself is not treated as acceptance. If you do not agree, select Decline and do not use Venom Copilot.

2. PERMISSION TO USE
Subject to these terms, you may install and use Venom Copilot for your personal, lawful use with Elite: Dangerous. The software and its branding remain the property of their respective rights holders. You may not sell, sublicense, or redistribute the application or its generated voice library without permission. Nothing here restricts rights that applicable law does not allow us to restrict.

3. YOUR USE AND GAME ACTIONS
Venom Copilot can interpret speech, provide information, and send inputs to Elite: Dangerous using the bindings and settings available on your computer. Speech recognition, AI interpretation, telemetry, bindings, and game interfaces can be wrong, incomplete, delayed, or unavailable. Review important commands and information yourself. You are responsible for deciding whether to issue a command, keeping the game in a suitable state, checking bindings, and verifying the result in the game. Do not rely on Venom Copilot for real-world safety-critical decisions or actions.

4. AI OUTPUT AND INFORMATION
AI-generated answers and third-party data are provided for general information and assistance. They may be inaccurate, outdated, incomplete, or unsuitable for your situation. Route, fuel, market, engineering, station, target, and ship information is not guaranteed. Verify material information in Elite: Dangerous or with an authoritative source before acting on it.

5. THIRD-PARTY SERVICES AND CHARGES
Venom Copilot can connect to services such as OpenAI, ElevenLabs, EDCAS, and other data providers when you enable or request features that use them. Those services are separate and governed by their own terms, privacy notices, plans, prices, limits, and availability. You choose which credentials to enter and which features to use. Continuous chat keeps accepting speech without requiring the wake word and can result in substantially higher service usage and costs than normal wake-word commands. Venom announces this when chat is enabled; you are responsible for turning chat off when finished. You are responsible for reviewing provider terms, configuring account controls, monitoring usage, and paying charges made to your provider accounts. Venom Copilot may make requests that consume provider credits or incur charges. Check your provider usage and billing pages regularly. We do not set or control third-party prices, billing, service availability, or account limits.

6. PRIVACY AND DEVICE DATA
Venom Copilot stores application settings and local game-derived information on your device. API secrets entered in the application are protected using Windows Data Protection for your Windows account. When you use online features, speech, text, or search queries needed for that feature may be sent to the configured service provider. Review the relevant provider privacy notices before enabling those features. You are responsible for protecting your device, Windows account, credentials, and any logs you share.

7. ACCEPTABLE USE AND THIRD-PARTY RIGHTS
Use Venom Copilot lawfully and in accordance with Elite: Dangerous rules, the terms of any service you connect, and any applicable third-party rights. Do not use it to infringe rights, interfere with services, or submit content you do not have permission to use. Venom Copilot is not affiliated with or endorsed by Frontier Developments or the other service providers named in these terms.

8. AVAILABILITY AND CHANGES
Features may depend on Elite: Dangerous, your computer, internet access, bindings, local files, and third-party services. We do not promise uninterrupted availability, compatibility with every system, or continued support for any provider or feature. We may update, change, suspend, or discontinue features. A material revision to these terms will be shown in the application and will require acceptance before further use.

9. WARRANTY AND LIABILITY
To the maximum extent permitted by applicable law, Venom Copilot is provided “as available” and we make no promise that its outputs or actions will be accurate, uninterrupted, error-free, or suitable for a particular purpose. To the maximum extent permitted by law, Harbor Lane Software is not responsible for losses arising from your decisions, commands you issue, game actions or outcomes, reliance on AI output or external data, service interruptions, or charges billed by third-party providers to your accounts.

Nothing in these terms excludes or limits liability that cannot legally be excluded or limited. This includes any applicable consumer rights and any liability for death or personal injury caused by negligence, fraud, or fraudulent misrepresentation. If you are a consumer, these terms do not remove rights that the law gives you. Any limitation in this section applies only to the extent it is lawful and fair in your circumstances.

10. ENDING USE
You may stop using Venom Copilot and uninstall it at any time. If you do not accept a revised version of these terms, stop using the application. Ending use does not cancel charges already incurred with a third-party provider.

11. GOVERNING LAW
These terms are intended to be governed by the law of England and Wales. Courts in England and Wales may hear disputes, subject to any mandatory rights you have to bring a claim in your country of residence or under applicable consumer law.

12. CONTACT AND LEGAL REVIEW
These terms identify Harbor Lane Software as the provider. For legal notices, contact legal@harborlane.example. A registered legal entity and postal address have not been specified in this draft. Confirm any additional provider details and have this document reviewed by a qualified solicitor before relying on it as a complete legal agreement.

COPYRIGHT
Copyright © 2026 Harbor Lane Software. All rights reserved, subject to rights in third-party software, services, game content, and assets.
""";
}
