/*
 * Writes or deletes an HTTP challenge file under a webroot through the injected writer and turns
 * the outcome into an agent command result. The webroot and token are validated before any writer
 * call.
 */
using Agent.Challenges;
using ControlPlane.Core.Commands;

namespace Agent.Handlers;

/// <summary>
/// Publica o retira el archivo de un desafío HTTP en el webroot indicado.
/// </summary>
public sealed class PublishHttpChallengeHandler
{
    private readonly IHttpChallengeWriter _writer;

    public PublishHttpChallengeHandler(IHttpChallengeWriter writer)
    {
        _writer = writer;
    }

    public Task<AgentCommandResult> HandleAsync(PublishHttpChallengeCommand cmd, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(cmd.WebrootPath))
            return Task.FromResult(AgentCommandResult.Fail("HTTP_CHALLENGE_WEBROOT_MISSING", []));

        // A token rejected by IsSafeToken fails without the writer being called.
        if (!HttpChallengeWriter.IsSafeToken(cmd.Token))
            return Task.FromResult(AgentCommandResult.Fail("HTTP_CHALLENGE_TOKEN_INVALID", []));

        try
        {
            if (cmd.Remove)
            {
                _writer.Remove(cmd.WebrootPath, cmd.Token);
                return Task.FromResult(AgentCommandResult.Ok(
                    [new AgentStepResult("RemoveHttpChallenge", true, cmd.TargetType)]));
            }

            _writer.Publish(cmd.WebrootPath, cmd.Token, cmd.KeyAuthorization);
            return Task.FromResult(AgentCommandResult.Ok(
                [new AgentStepResult("PublishHttpChallenge", true, cmd.TargetType)]));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation is rethrown only when this call's token was cancelled. Any other
            // exception becomes the publish or remove failure code.
            throw;
        }
        catch (Exception)
        {
            return Task.FromResult(AgentCommandResult.Fail(
                cmd.Remove ? "HTTP_CHALLENGE_REMOVE_FAILED" : "HTTP_CHALLENGE_PUBLISH_FAILED", []));
        }
    }
}
