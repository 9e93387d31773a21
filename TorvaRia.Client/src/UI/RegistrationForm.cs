/*
 * Carries one registration submission's entered values as one immutable value.
 */
using System;

namespace TorvaRia.Client.UI
{
    /// <summary>
    /// Equality compares all seven fields, and callers may omit InviteKey.
    /// </summary>
    readonly record struct RegistrationForm(string Nickname, string Email, string Password, DateOnly BirthDate, bool Remember, bool AcceptedTerms, string InviteKey = "");
}
