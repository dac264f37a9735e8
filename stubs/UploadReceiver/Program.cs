// Stand-in for the destination site's upload handler: reads each POSTed form with ASP.NET Core's
// multipart parser and answers one line per file part: field name, file name, content type and
// length in bytes. Start it with --urls http://127.0.0.1:PORT.
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

WebApplication app = WebApplication.CreateBuilder(args).Build();
app.MapPost("/{**path}", async (HttpRequest request) =>
{
    IFormCollection form = await request.ReadFormAsync();
    StringBuilder reply = new StringBuilder();
    foreach (IFormFile file in form.Files)
    {
        reply.AppendLine(string.Join("\t", file.Name, file.FileName, file.ContentType, file.Length));
    }

    return Results.Text(reply.ToString());
});
app.Run();
