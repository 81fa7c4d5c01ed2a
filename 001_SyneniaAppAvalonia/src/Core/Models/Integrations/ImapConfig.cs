namespace Synenia.App.Core.Models.Integrations;

/// <summary>IMAP and SMTP server settings of a mail account.</summary>
public sealed record ImapConfig(string ImapHost, int ImapPort, bool ImapUseSsl, string SmtpHost, int SmtpPort, bool SmtpUseStartTls);
