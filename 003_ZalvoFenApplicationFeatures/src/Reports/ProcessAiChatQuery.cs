using MediatR;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;

namespace ZalvoFen.Application.Features.Reports;

// 1. Create the incoming request object
public record ProcessAiChatQuery(string UserMessage) : IRequest<string>;

// 2. Ask the outside AI service (a Gemini generateContent endpoint) with the Gemini key kept in the
// settings. Its address is the "AiService:Url" setting. With no key, no address or no answer the
// reply is NoAnswer, on which the AI screen falls back to its local screen assistant.
public class ProcessAiChatQueryHandler : IRequestHandler<ProcessAiChatQuery, string>
{
    public const string NoAnswer = "عذراً، لم أتمكن من العثور على إجابة لسؤالك.";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly IUnitOfWork _unitOfWork;
    private readonly IEncryptionService _encryption;
    private readonly IConfiguration _configuration;

    public ProcessAiChatQueryHandler(IUnitOfWork unitOfWork, IEncryptionService encryption, IConfiguration configuration)
    {
        _unitOfWork = unitOfWork;
        _encryption = encryption;
        _configuration = configuration;
    }

    public async Task<string> Handle(ProcessAiChatQuery request, CancellationToken cancellationToken)
    {
        var config = await _unitOfWork.Repository<AppConfiguration>().Query().AsNoTracking().FirstOrDefaultAsync(cancellationToken);
        var apiKey = config == null ? "" : _encryption.Decrypt(config.GeminiApiKey);
        var url = _configuration["AiService:Url"];
        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(url))
            return NoAnswer;

        var body = new
        {
            systemInstruction = new { parts = new[] { new { text = $"أنت المساعد الذكي لبرنامج DravoVex في محل المجوهرات «{config!.StoreName}». أجب بالعربية وباختصار." } } },
            contents = new[] { new { role = "user", parts = new[] { new { text = request.UserMessage } } } }
        };

        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body) };
            message.Headers.Add("x-goog-api-key", apiKey);
            using var response = await Http.SendAsync(message, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return NoAnswer;

            var reply = await response.Content.ReadFromJsonAsync<AiReply>(cancellationToken);
            var text = string.Concat(reply?.Candidates?.FirstOrDefault()?.Content?.Parts?.Select(p => p.Text) ?? []);
            return string.IsNullOrWhiteSpace(text) ? NoAnswer : text.Trim();
        }
        // An unreachable host or a timeout is no answer as well.
        catch (HttpRequestException) { return NoAnswer; }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { return NoAnswer; }
    }

    // {"candidates":[{"content":{"parts":[{"text":"..."}]}}]}
    private record AiReply(List<AiCandidate>? Candidates);
    private record AiCandidate(AiContent? Content);
    private record AiContent(List<AiPart>? Parts);
    private record AiPart(string? Text);
}
