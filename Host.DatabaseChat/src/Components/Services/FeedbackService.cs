/*
 * Sends a feedback request as a plain-text email over SMTP with SSL. It reads the server, port,
 * credentials and recipient from the Email configuration section on every call. Any failure is
 * returned as a failed ServiceResult with the exception message instead of being thrown.
 */
using DatabaseChat.DataContracts.Models;
using DatabaseChat.Shared.Model;
using Microsoft.Extensions.Configuration;
using System.Net.Mail;

namespace Host.DatabaseChat.Components.Services;

public class FeedbackService : IFeedbackService
{
    private readonly IConfiguration _configuration;

    public FeedbackService(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public async Task<ServiceResult<bool>> SendAsync(FeedbackRequest request)
    {
        try
        {
            var smtpServer = _configuration["Email:SmtpServer"];
            // A missing or non-numeric port throws here and is reported by the catch below.
            var port = int.Parse(_configuration["Email:SmtpPort"]!);
            var user = _configuration["Email:Username"];
            var pass = _configuration["Email:Password"];
            var support = _configuration["Email:SupportEmail"];

            using var client = new SmtpClient(smtpServer, port)
            {
                Credentials = new System.Net.NetworkCredential(user, pass),
                EnableSsl = true
            };

            // The sender address is the SMTP username, so that setting must be a valid email
            // address or the MailAddress constructor throws.
            var mail = new MailMessage
            {
                From = new MailAddress(user!),
                Subject = $"DatabaseChat Feedback - {request.Type}",
                Body =
                    $"Type: {request.Type}\r\n" +
                    $"Email: {request.Email}\r\n\r\n" +
                    request.Message
            };

            mail.To.Add(support!);

            await client.SendMailAsync(mail);

            return ServiceResult<bool>.Ok(true);
        }
        catch (Exception ex)
        {
            return ServiceResult<bool>.Fail(ex.Message);
        }
    }
}
