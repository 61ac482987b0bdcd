/*
 * A parameterless MediatR request whose handler answers with a SystemSettingsDto.
 */
using MediatR;

namespace ZalvoFen.Application.Features.Settings;

public record GetSystemSettingsQuery() : IRequest<SystemSettingsDto>;
