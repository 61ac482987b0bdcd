/*
 * MediatR request carrying a user's chat message, answered with a string.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Reports
{
    public record ProcessAiChatQuery(string UserMessage) : IRequest<string>;
}
