using System.Security.Cryptography;

namespace Smtp4DevLite;

/// <summary>
/// Represents the context used to select an SMTP error simulation.
/// </summary>
internal readonly record struct SmtpSimulationContext(string Sender = "", string Recipient = "", string Subject = "");

/// <summary>
/// What a simulated fault did to the SMTP exchange.
/// </summary>
internal enum SmtpSimulationResult
{
    /// <summary>No fault applied; the command proceeds.</summary>
    None,
    /// <summary>The fault response was sent in place of the normal reply.</summary>
    Replied,
    /// <summary>The connection is to be closed.</summary>
    Disconnected,
}

/// <summary>
/// Determines whether a configured SMTP error simulation should affect a transaction.
/// </summary>
internal sealed class SmtpErrorSimulator
{
    private readonly AppSettings _settings;
    private int _triggered;

    /// <summary>
    /// Initializes a new simulator.
    /// </summary>
    /// <param name="settings">The application settings to use.</param>
    public SmtpErrorSimulator(AppSettings settings) => _settings = settings;

    /// <summary>
    /// Determines whether the simulation should trigger.
    /// </summary>
    /// <param name="stage">The SMTP stage.</param>
    /// <param name="context">The simulation context.</param>
    /// <returns>true when the simulation should trigger; otherwise, false.</returns>
    public bool ShouldTrigger(SmtpSimulationStage stage, SmtpSimulationContext context)
    {
        if (!_settings.EnableSmtpErrorSimulation || _settings.SmtpSimulationStage != stage ||
            !Matches(_settings.SmtpSimulationSenderContains, context.Sender) ||
            !Matches(_settings.SmtpSimulationRecipientContains, context.Recipient) ||
            !Matches(_settings.SmtpSimulationSubjectContains, context.Subject))
        {
            return false;
        }
        return _settings.SmtpSimulationMode switch
        {
            SmtpSimulationMode.Once => Interlocked.CompareExchange(ref _triggered, 1, 0) == 0,
            SmtpSimulationMode.Probability => RandomNumberGenerator.GetInt32(100) < Math
                .Clamp(_settings.SmtpSimulationProbabilityPercent, 1, 100),
            _ => true,
        };
    }

    /// <summary>
    /// Determines whether the value contains the filter text, ignoring case; a blank filter matches anything.
    /// </summary>
    /// <param name="filter">The filter.</param>
    /// <param name="value">The value.</param>
    /// <returns>true if the condition is met; otherwise, false.</returns>
    private static bool Matches(string filter, string value)
        => string.IsNullOrWhiteSpace(filter) || value.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase);
}
