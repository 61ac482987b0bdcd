using MediatR;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZalvoFen.Application.Features.Reports;

// 1. Create the incoming request object
public record ProcessAiChatQuery(string UserMessage) : IRequest<string>;
