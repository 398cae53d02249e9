using Microsoft.EntityFrameworkCore;
using Mitevex.Core.Auditing;
using Mitevex.Core.Auditing.Example;
using Mitevex.Core.Auditing.Extensions;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddHttpContextAccessor();
builder.Services.AddControllers();
builder.Services.AddFullAudit(options => options.AddDisplayNameMapping<Order>(o => o.CustomerId, typeof(Customer)));
builder.Services.AddDbContext<ShopDb>((sp, o) => o.UseInMemoryDatabase("shop").AddEntityAuditInterceptor(sp));

var app = builder.Build();
app.MapControllers();
app.Run();
