using MediatR;
using Microsoft.Extensions.DependencyInjection;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.Security;

namespace ZalvoFen.Wpf.Services
{
    /// <summary>
    /// Signs a user in against the employee accounts and keeps the program's session and the WPF
    /// current user in step, the same way the login screen does.
    /// </summary>
    public class LocalAuthService : ILocalAuthService
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IUserSession _userSession;
        private readonly ICurrentUserService _currentUserService;

        public LocalAuthService(IServiceScopeFactory scopeFactory, IUserSession userSession, ICurrentUserService currentUserService)
        {
            _scopeFactory = scopeFactory;
            _userSession = userSession;
            _currentUserService = currentUserService;
        }

        public async Task<bool> LoginAsync(string username, string password)
        {
            // Each login gets its own scope, so the mediator and the handlers it resolves are
            // disposed when the attempt ends. The session and the current-user service live
            // outside that scope.
            using var scope = _scopeFactory.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            var response = await mediator.Send(new AuthenticateUserCommand(username, password));
            // A failed attempt leaves both the session and the current user exactly as they were.
            if (!response.IsSuccess) return false;

            _userSession.StartSession(response.UserId, response.Username, response.Role);
            // Only the WPF implementation has setters. With any other ICurrentUserService, only
            // the session is started.
            if (_currentUserService is WpfCurrentUserService wpfCurrentUserService)
            {
                wpfCurrentUserService.UserId = response.UserId.ToString();
                wpfCurrentUserService.UserName = response.Username;
                wpfCurrentUserService.Role = response.Role.ToString();
            }
            return true;
        }

        public void Logout()
        {
            // This mirrors LoginAsync: it ends the session and clears the same three fields.
            _userSession.EndSession();
            if (_currentUserService is WpfCurrentUserService wpfCurrentUserService)
            {
                wpfCurrentUserService.UserId = null;
                wpfCurrentUserService.UserName = null;
                wpfCurrentUserService.Role = null;
            }
        }
    }
}
