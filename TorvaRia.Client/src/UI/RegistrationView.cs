using System;
using System.Collections.Generic;
using TorvaRia.Shared.Data;
using TorvaRia.Shared.Packets;
using Godot;

namespace TorvaRia.Client.UI;

/// <summary>
/// Registration form (roles/09-web-account-e-registrazione.md §09.4) as a Login
/// mode: the registration dialog stays at its normal size and the form scrolls
/// inside it, so modals never cover the screen. Godot shows the native
/// numeric keypad for birth-date fields on mobile.
/// Validation mirrors the server so the obvious errors land next to their field
/// before a round trip.
/// </summary>
internal sealed partial class RegistrationView : CenterContainer
{
    /// <summary>Success panel title. The registration answer is deliberately identical whether the email is new or already registered, so the headline must not claim the account exists. The shared-mailbox reality (roles/09 §09.4.1) belongs in one plain sentence right below.</summary>
    internal const string CheckMailTitle = "CONTROLLA LA POSTA";

    /// <summary>Shown next to the invite field when the server refuses the submitted key.</summary>
    internal const string InviteKeyRejectedText = "Chiave d'invito non valida o già usata.";

    /// <summary>Shown next to the invite field when the typed key is not in the expected form; an empty field is allowed.</summary>
    internal const string InviteKeyMalformedText = "Chiave d'invito non valida: la forma è SFE-XXXX-XXXX-XXXX (lascia vuoto se non l'hai).";

    private readonly LineEdit _nickname;
    private readonly LineEdit _email;
    private readonly LineEdit _password;
    private readonly LineEdit _confirm;
    private readonly LineEdit _day;
    private readonly LineEdit _month;
    private readonly LineEdit _year;
    private readonly LineEdit _invite;
    private readonly CheckBox _terms;
    private readonly CheckBox _remember;
    private readonly Button _create;
    private readonly LinkButton _back;
    private readonly Label _status;
    private readonly int _currentYear;

    /// <summary>The screen turns this into a RegisterRequest and keeps its own last form for the post-registration login without re-reading the widgets.</summary>
    public event Action<RegistrationForm>? Submitted;

    /// <summary>Back to the login mode; the sibling screen's own link goes the other way.</summary>
    public event Action? BackRequested;

    public bool IsGoogle { get; }

    private readonly Dictionary<string, Label> _errors = new();

    public RegistrationView(DateOnly today, string? googleEmail = null, string suggestedNickname = "")
    {
        Name = "Registration";
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Theme = HudStyle.WindowTheme;
        // The year bounds in OnCreatePressed use this year, taken once at construction.
        _currentYear = today.Year;
        // Google mode is fixed for the view's lifetime by whether an email was given.
        IsGoogle = !string.IsNullOrEmpty(googleEmail);
        PanelContainer panel = new() { Name = "Panel", ThemeTypeVariation = "FramePanel", CustomMinimumSize = new Vector2(380, 0) };
        AddChild(panel);

        // The dialog keeps its normal small size and the form scrolls inside it,
        // so modals never cover the screen. Its height is pinned by _Process to
        // the rows' height clamped to the available viewport area.
        ScrollContainer scroll = new() { Name = "Scroll", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        panel.AddChild(scroll);
        VBoxContainer rows = new() { Name = "Rows", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        rows.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(rows);
        rows.AddChild(new Label { Text = IsGoogle ? "COMPLETA IL TUO PILOTA" : "CREA IL TUO PILOTA", ThemeTypeVariation = "SectionTitle", HorizontalAlignment = HorizontalAlignment.Center });
        _nickname = Field(rows, "Nickname", "Nickname", $"Da {RegistrationRules.NicknameMinLength} a {RegistrationRules.NicknameMaxLength} caratteri: lettere, numeri e _", RegistrationRules.NicknameMaxLength);
        _email = Field(rows, "Email", "Email", "nome@esempio.it", 254);
        _password = Field(rows, "Password", "Password", $"Almeno {RegistrationRules.PasswordMinLength} caratteri", RegistrationRules.PasswordMaxLength);
        _password.Secret = true;
        _confirm = Field(rows, "Confirm", "Conferma password", "Ripeti la password", RegistrationRules.PasswordMaxLength);
        _confirm.Secret = true;
        // Google sign-in (roles/09 §09.4.3): the email belongs to the Google account
        // and no password is asked: the mode shows the account instead of those
        // fields, nothing else changes.
        if (IsGoogle)
        {
            // Relies on Field naming its widgets name + "Label" and name + "Input". Validation
            // skips these fields in Google mode, so their errors never show.
            foreach (string field in new[] { "Email", "Password", "Confirm" })
                foreach (Node excluded in new Node[] { rows.GetNode($"{field}Label"), rows.GetNode($"{field}Input") })
                    ((CanvasItem)excluded).Visible = false;
            Label account = new() { Name = "GoogleAccount", Text = $"Account Google: {googleEmail}", ThemeTypeVariation = "SecondaryLabel", AutowrapMode = TextServer.AutowrapMode.WordSmart };
            rows.AddChild(account);
            // Index 1 puts the account line right under the title.
            rows.MoveChild(account, 1);
            _nickname.Text = suggestedNickname ?? string.Empty;
        }
        rows.AddChild(FieldTitle(new Label { Name = "BirthDateLabel", Text = "Data di nascita" }));
        HBoxContainer birthDateRow = new() { Name = "BirthDate" };
        birthDateRow.AddThemeConstantOverride("separation", 6);
        rows.AddChild(birthDateRow);
        _day = DigitField(birthDateRow, "Day", "GG", 2, 56);
        birthDateRow.AddChild(new Label { Text = "/", ThemeTypeVariation = "SecondaryLabel" });
        _month = DigitField(birthDateRow, "Month", "MM", 2, 56);
        birthDateRow.AddChild(new Label { Text = "/", ThemeTypeVariation = "SecondaryLabel" });
        _year = DigitField(birthDateRow, "Year", "AAAA", 4, 84);
        // DigitField connected its digit filter first, so this handler reads text that holds only
        // digits. A pasted "1a" becomes "1" and does not count as full.
        _day.TextChanged += _ => AdvanceWhenFull(_day, _month);
        _month.TextChanged += _ => AdvanceWhenFull(_month, _year);
        _errors["BirthDate"] = FieldError(rows, "BirthDate");
        _invite = Field(rows, "InviteKey", "Chiave d'invito", "SFE-XXXX-XXXX-XXXX (se l'hai ricevuta)", 64);
        _terms = new CheckBox
        {
            Name = "Terms",
            Text = "Ho letto e accetto termini e informativa privacy",
            FocusMode = Control.FocusModeEnum.None,
            // Long label: wrap instead of widening the dialog.
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        rows.AddChild(_terms);
        LinkButton termsLink = new() { Name = "ReadTerms", Text = "Leggi termini e privacy" };
        termsLink.Pressed += ShowTerms;
        rows.AddChild(termsLink);
        _errors["Terms"] = FieldError(rows, "Terms");
        _remember = new CheckBox { Name = "RememberCheck", Text = "Ricorda credenziali", FocusMode = Control.FocusModeEnum.None };
        rows.AddChild(_remember);
        _remember.Visible = !IsGoogle; // no password to remember
        _create = new Button { Name = "CreateButton", Text = "CREA ACCOUNT", CustomMinimumSize = new Vector2(0, 40) };
        _create.Pressed += OnCreatePressed;
        rows.AddChild(_create);
        _status = new Label { Name = "Status", HorizontalAlignment = HorizontalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        _status.AddThemeColorOverride("font_color", HudStyle.Amber);
        rows.AddChild(_status);
        _back = new LinkButton { Name = "BackLink", Text = "Hai già un account? Accedi" };
        _back.Pressed += () => BackRequested?.Invoke();
        CenterContainer backSlot = new();
        backSlot.AddChild(_back);
        rows.AddChild(backSlot);

        // Enter in the confirm field submits the form; in Google mode that field is hidden.
        _confirm.TextSubmitted += _ => OnCreatePressed();
    }

    public override void _Process(double delta)
    {
        Vector2 viewport = GetViewportRect().Size;
        // Runs every frame and finds nodes by path, so renaming Panel, Scroll or Rows breaks
        // sizing here and in ShowCheckMail.
        ScrollContainer scroll = GetNode<ScrollContainer>("Panel/Scroll");
        // Measure the content's combined minimum size directly rather than the ScrollContainer's own.
        float contentHeight = GetNode<Control>("Panel/Scroll/Rows").GetCombinedMinimumSize().Y;
        // Example: rows 900 px tall in a 700 px viewport give min(900, max(200, 652)) = 652, so
        // the form scrolls. Below a 248 px viewport the 200 px floor wins.
        scroll.CustomMinimumSize = new Vector2(0, Mathf.Min(contentHeight, Mathf.Max(200, viewport.Y - 48)));
        // Width stays 380 px unless the viewport is narrower: a 300 px viewport gives 276.
        GetNode<Control>("Panel").CustomMinimumSize = new Vector2(Mathf.Min(380, viewport.X - 24), 0);
    }

    public void SetWaiting(bool waiting, string status)
    {
        foreach (LineEdit field in new[] { _nickname, _email, _password, _confirm, _invite }) field.Editable = !waiting;
        _day.Editable = _month.Editable = _year.Editable = !waiting;
        _terms.Disabled = _remember.Disabled = _create.Disabled = waiting;
        _status.Text = status;
    }

    public void ShowRejection(RegisterRejectReason reason)
    {
        // Unlock the form first; SetWaiting also blanks the status line before a reason without a
        // field refills it.
        SetWaiting(false, string.Empty);
        string field = FieldOf(reason);
        if (field.Length > 0) SetError(field, MessageOf(reason));
        else _status.Text = MessageOf(reason);
        // Both password fields are cleared together so the retyped pair is compared afresh.
        if (field == "Password") _confirm.Text = _password.Text = string.Empty;
    }

    /// <summary>
    /// Reasons not listed, including None, fall to the generic message.
    /// </summary>
    public static string MessageOf(RegisterRejectReason reason) => reason switch
    {
        RegisterRejectReason.NicknameInvalid => $"Da {RegistrationRules.NicknameMinLength} a {RegistrationRules.NicknameMaxLength} caratteri: " +
            "lettere, numeri e _, almeno una lettera, niente _ all'inizio, alla fine o doppio.",
        RegisterRejectReason.NicknameTaken => "Nickname già in uso.",
        RegisterRejectReason.NicknameNotAllowed => "Nickname non consentito.",
        RegisterRejectReason.EmailInvalid => "Email non valida.",
        RegisterRejectReason.EmailTaken => "Email già registrata.",
        RegisterRejectReason.PasswordInvalid => $"Da {RegistrationRules.PasswordMinLength} a {RegistrationRules.PasswordMaxLength} caratteri.",
        RegisterRejectReason.TooYoung => $"Devi avere almeno {RegistrationRules.MinimumAge} anni per registrarti.",
        RegisterRejectReason.BirthDateInvalid => "Data di nascita non valida.",
        RegisterRejectReason.TermsNotAccepted => "Accetta termini e privacy per continuare.",
        RegisterRejectReason.TooManyAttempts => "Troppi tentativi: riprova fra qualche minuto.",
        RegisterRejectReason.AlreadyAuthenticated => "La sessione è già autenticata.",
        RegisterRejectReason.ServerError => "Errore del server. Riprova.",
        RegisterRejectReason.GoogleExpired => "Accesso con Google scaduto: torna al login e riprova.",
        RegisterRejectReason.InviteKeyInvalid => InviteKeyRejectedText,
        _ => "Richiesta di registrazione non valida.",
    };

    /// <summary>
    /// The returned names must match keys in _errors. An empty string sends the message to the
    /// status line instead.
    /// </summary>
    private static string FieldOf(RegisterRejectReason reason) => reason switch
    {
        RegisterRejectReason.NicknameInvalid or RegisterRejectReason.NicknameTaken or RegisterRejectReason.NicknameNotAllowed => "Nickname",
        RegisterRejectReason.EmailInvalid or RegisterRejectReason.EmailTaken => "Email",
        RegisterRejectReason.PasswordInvalid => "Password",
        RegisterRejectReason.TooYoung or RegisterRejectReason.BirthDateInvalid => "BirthDate",
        RegisterRejectReason.TermsNotAccepted => "Terms",
        RegisterRejectReason.InviteKeyInvalid => "InviteKey",
        _ => string.Empty,
    };

    private void OnCreatePressed()
    {
        // Hide every error from the previous press, or the visibility test at the end would block
        // a corrected form.
        foreach (Label error in _errors.Values) error.Visible = false;
        _status.Text = string.Empty;
        // The trimmed nickname is both checked and submitted, so the local check sees what the
        // server gets.
        string suggestion = _nickname.Text.Trim();
        RegisterRejectReason nicknameProblem = RegistrationRules.CheckNickname(suggestion);
        if (nicknameProblem != RegisterRejectReason.None) SetError("Nickname", MessageOf(nicknameProblem));
        if (!IsGoogle && !RegistrationRules.TryNormalizeEmail(_email.Text, out _)) SetError("Email", MessageOf(RegisterRejectReason.EmailInvalid));
        if (!IsGoogle && !RegistrationRules.IsValidPassword(_password.Text)) SetError("Password", MessageOf(RegisterRejectReason.PasswordInvalid));
        else if (!IsGoogle && _confirm.Text != _password.Text) SetError("Confirm", "Le password non coincidono.");
        DateOnly birthDate = default;
        int day = Number(_day), month = Number(_month), year = Number(_year);
        // Number yields 0 for an empty or unparsable field, so zero here means missing. The
        // else-if below depends on its order. Month > 12 and the year bounds are tested before
        // DateTime.DaysInMonth, which throws for a month outside 1–12. The DateOnly constructor
        // below would throw for a day past the month's end. Example: 31/04 is refused because
        // April has 30 days.
        if (day <= 0 || month <= 0 || year <= 0) SetError("BirthDate", "Scrivi giorno, mese e anno.");
        else if (month > 12 || year < _currentYear - RegistrationRules.MaximumAge || year > _currentYear || day > DateTime.DaysInMonth(year, month)) SetError("BirthDate", MessageOf(RegisterRejectReason.BirthDateInvalid));
        else
        {
            birthDate = new DateOnly(year, month, day);
            RegisterRejectReason ageProblem = RegistrationRules.CheckBirthDate(birthDate, DateOnly.FromDateTime(DateTime.Now));
            if (ageProblem != RegisterRejectReason.None) SetError("BirthDate", MessageOf(ageProblem));
        }
        if (!_terms.ButtonPressed) SetError("Terms", MessageOf(RegisterRejectReason.TermsNotAccepted));
        // A blank or whitespace-only field means no key and submits an empty string. The else-if
        // also runs for a blank field, where the empty key leaves the text alone.
        string key = string.Empty;
        if (_invite.Text.Trim().Length > 0 && !InviteKeyRules.TryNormalize(_invite.Text, out key)) SetError("InviteKey", InviteKeyMalformedText);
        else if (key.Length > 0) _invite.Text = key; // show the key in its normalized form
        // Visible error labels are the only record of failure in this method, so the reset at the
        // top must stay ahead of every check.
        foreach (Label error in _errors.Values) if (error.Visible) { _status.Text = "Controlla i campi segnati."; return; }
        // In Google mode the email and password are sent empty and remember as false. Only the
        // nickname, birth date, terms box and invite key come from the form.
        Submitted?.Invoke(IsGoogle
            ? new RegistrationForm(suggestion, string.Empty, string.Empty, birthDate, false, _terms.ButtonPressed, key)
            : new RegistrationForm(suggestion, _email.Text.Trim(), _password.Text, birthDate, _remember.ButtonPressed, _terms.ButtonPressed, key));
    }

    /// <summary>Same window, new content: hides the form and shows "controlla la posta" with the given address (roles/09 §09.4.1). When a site is known, a link opens its confirmation page for a new email.</summary>
    public void ShowCheckMail(string email, Uri? site)
    {
        VBoxContainer rows = GetNode<VBoxContainer>("Panel/Scroll/Rows");
        // Widgets are hidden, not freed, so the field references stay valid; the panel below is
        // appended after them.
        foreach (Node child in rows.GetChildren()) if (child is Control widget) widget.Visible = false;
        _password.Text = _confirm.Text = string.Empty;
        VBoxContainer info = new() { Name = "CheckMail" };
        info.AddThemeConstantOverride("separation", 10);
        rows.AddChild(info);
        info.AddChild(new Label { Name = "CheckMailTitle", Text = CheckMailTitle, ThemeTypeVariation = "SectionTitle", HorizontalAlignment = HorizontalAlignment.Center });
        info.AddChild(new Label { Name = "CheckMailText", Text = $"Abbiamo mandato un collegamento a {email}. Vale 24 ore: aprilo per confermare l'indirizzo, poi potrai accedere con nickname e password.", AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(280, 0) });
        Button done = new() { Name = "CheckMailBack", Text = "TORNA AL LOGIN", CustomMinimumSize = new Vector2(0, 40) };
        done.Pressed += () => BackRequested?.Invoke();
        info.AddChild(done);
        if (site is not null)
        {
            LinkButton resend = new LinkButton { Name = "ResendLink", Text = "Non hai ricevuto l'email?" };
            string page = SitePage(site, "conferma.html");
            // The page address is computed once, when the panel is built.
            resend.Pressed += () => LoginScreen.OpenBrowser!(page);
            CenterContainer resendSlot = new();
            resendSlot.AddChild(resend);
            info.AddChild(resendSlot);
        }
    }

    /// <summary>The address of a page on the given site, without a doubled slash.</summary>
    internal static string SitePage(Uri site, string page) => $"{site.AbsoluteUri.TrimEnd('/')}/{page}";

    private void ShowTerms()
    {
        AcceptDialog dialog = new() { Name = "TermsDialog", Title = "Termini e privacy", DialogText = "Testi provvisori: termini di servizio e informativa privacy definitivi arriveranno prima dell'alpha pubblica.\n\nI dati di registrazione (nickname, email, data di nascita) servono solo al gioco: la data di nascita non è visibile ad altri giocatori.", DialogAutowrap = true, MinSize = new Vector2I(320, 0) };
        // Both close paths free the dialog, so each press of the link adds a fresh one without
        // leaving old ones behind.
        dialog.Confirmed += dialog.QueueFree;
        dialog.Canceled += dialog.QueueFree;
        AddChild(dialog);
        dialog.PopupCentered();
    }

    private LineEdit Field(VBoxContainer rows, string name, string label, string placeholder, int maximum)
    {
        rows.AddChild(FieldTitle(new Label { Name = name + "Label", Text = label }));
        LineEdit field = new() { Name = name + "Input", PlaceholderText = placeholder, MaxLength = maximum };
        rows.AddChild(field);
        _errors[name] = FieldError(rows, name);
        return field;
    }

    /// <summary>A hidden error line under a field, named after it; SetError fills and shows it.</summary>
    private static Label FieldError(VBoxContainer rows, string name)
    {
        Label error = new() { Name = name + "Error", Visible = false, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        error.AddThemeColorOverride("font_color", HudStyle.Amber);
        rows.AddChild(error);
        return error;
    }

    private static Label FieldTitle(Label label)
    {
        label.Text = label.Text.ToUpperInvariant();
        label.AddThemeFontOverride("font", HudStyle.TitleFont);
        label.AddThemeFontSizeOverride("font_size", 12);
        label.AddThemeColorOverride("font_color", HudStyle.Muted);
        return label;
    }

    /// <summary>VirtualKeyboardTypeEnum.Number is the native numeric keypad on mobile; desktop shows a normal field, which is fine for keyboards.</summary>
    private static LineEdit DigitField(HBoxContainer row, string name, string placeholder, int digits, float width)
    {
        LineEdit field = new() { Name = name, PlaceholderText = placeholder, MaxLength = digits, Alignment = HorizontalAlignment.Center, CustomMinimumSize = new Vector2(width, 0), VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.Number };
        field.TextChanged += text =>
        {
            // IsAsciiDigit keeps only 0–9, so Number can parse whatever remains. The caret is
            // moved to the end after the text is replaced.
            string digitsOnly = string.Concat(System.Linq.Enumerable.Where(text, char.IsAsciiDigit));
            if (digitsOnly == text) return;
            field.Text = digitsOnly;
            field.CaretColumn = digitsOnly.Length;
        };
        row.AddChild(field);
        return field;
    }

    private static void AdvanceWhenFull(LineEdit field, LineEdit next)
    {
        // The focus test keeps focus from jumping when the field is not the one being typed in.
        if (field.Text.Length == field.MaxLength && field.HasFocus()) next.GrabFocus();
    }

    /// <summary>
    /// 0 stands for empty or unparsable. The birth-date check treats it as missing, so "00" reads
    /// as missing rather than invalid.
    /// </summary>
    private static int Number(LineEdit field) => int.TryParse(field.Text, out int value) ? value : 0;

    private void SetError(string field, string message)
    {
        // _errors only holds the keys made by Field plus "BirthDate" and "Terms"; any other field
        // name throws KeyNotFoundException.
        Label label = _errors[field == "Confirm" ? "Confirm" : field];
        label.Text = message;
        label.Visible = true;
    }
}
