/*
 * Pairs a signed-up user with whether email confirmation is still required.
 */
namespace VenomAI.Services;

public sealed record SupabaseSignUpResult(
    SupabaseUser User,
    bool EmailConfirmationRequired);
