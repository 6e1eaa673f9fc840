// Stand-in for the platform's server, which is not part of this product: the SOAP operation
// SendListen at /jbWebServices/0/Service.asmx (../../../shared/protocol.md gives its commands)
// and the download files under /down/{SoftID}/. Its data comes from data.json (--data) and its
// files from a folder (--www); changes (passwords, orders, read messages) last while it runs.
using System.ServiceModel;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;
using SoapCore;

// Each SendListen call is decoded from big-endian UTF-16 and split on tabs, then answered under
// one lock on the shared Data. A success reply is "11" plus Run's result, and a refusal is "10"
// plus the message, which also covers too few arguments. Every lookup goes through the Find
// helpers, which refuse unknown IDs, and GetUserSoftAccreditEndTime always answers "未授权".
var builder = WebApplication.CreateBuilder(args);
string dataFile = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json");
string www = Path.GetFullPath(builder.Configuration["www"] ?? "www");
Directory.CreateDirectory(www);
builder.Services.AddSoapCore();
builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton(JsonSerializer.Deserialize<Data>(File.ReadAllText(dataFile)));
builder.Services.AddSingleton<Service>();
var app = builder.Build();
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(www),
    RequestPath = "/down",
    ServeUnknownFileTypes = true,
});
((IApplicationBuilder)app).UseSoapEndpoint<Service>("/jbWebServices/0/Service.asmx", new SoapEncoderOptions(), SoapSerializer.XmlSerializer);
app.Run();

public class Data
{
    public List<Agent> Agents { get; set; }
    public List<User> Users { get; set; }
    public List<Soft> Softs { get; set; }
}

public class Agent
{
    public string ID { get; set; }
    public string QQ { get; set; }
    public string Telephone { get; set; }
    public string TradeMark { get; set; }
    public string Web { get; set; }
    public string QQOnline { get; set; }
    public Dictionary<string, Series> Series { get; set; }
}

public class Series
{
    public string Name { get; set; }
    public List<string> Softs { get; set; }
}

public class User
{
    public string ID { get; set; }
    public string Password { get; set; }
    public string Agent { get; set; }
    public bool GetsMessages { get; set; }
    public List<Message> Messages { get; set; } = new();
}

public class Message
{
    public string Title { get; set; }
    public string Date { get; set; }
    public string Content { get; set; }
    public bool Read { get; set; }
}

public class Soft
{
    public string ID { get; set; }
    public string Name { get; set; }
    public string Version { get; set; }
    public string WebService { get; set; }
    public string Memo { get; set; }
    public List<string> Files { get; set; }
    public List<string[]> Prices { get; set; } = new();
}

[ServiceContract(Namespace = "http://tempuri.org/")]
public class Service
{
    private readonly Data data;
    private readonly IHttpContextAccessor http;
    private readonly List<string> orders = new();
    private int machines;

    public Service(Data data, IHttpContextAccessor http)
    {
        this.data = data;
        this.http = http;
    }

    [OperationContract]
    public byte[] SendListen(byte[] cmdName, byte[] paraValue)
    {
        string command = Encoding.BigEndianUnicode.GetString(cmdName);
        string[] a = Encoding.BigEndianUnicode.GetString(paraValue).Split('\t');
        string reply;
        lock (data)
        {
            try
            {
                reply = "11" + Run(command, a);
            }
            catch (Refusal r)
            {
                reply = "10" + r.Message;
            }
            catch (IndexOutOfRangeException)
            {
                reply = "10参数不足：" + command;
            }
        }
        return Encoding.BigEndianUnicode.GetBytes(reply);
    }

    private string Run(string command, string[] a)
    {
        switch (command)
        {
            case "GetSoftAttribute":
            {
                Soft s = FindSoft(a[0]);
                var r = http.HttpContext.Request;
                return string.Join("\n", new[] { s.Version, s.Files[^1], s.WebService, $"{r.Scheme}://{r.Host}/down/{s.ID}" }.Concat(s.Files));
            }
            case "GetAUID":
                FindAgent(a[0]);
                return a[0] + "-" + DateTime.Now.ToString("yyyyMMddHHmmss") + "-" + ++machines;
            case "GetAgentUserMsg":
            {
                Agent g = FindAgent(a[0]);
                return string.Join("\n", g.QQ, g.Telephone, g.TradeMark, g.Web, g.QQOnline, FindSeries(g, a[1]).Name);
            }
            case "UserLogin":
            {
                FindSeries(FindAgent(a[0]), a[1]);
                User u = data.Users.Find(x => x.ID == a[2] && x.Agent == a[0]);
                if (u == null || u.Password != a[3])
                    throw new Refusal("用户名或密码错误");
                return Guid.NewGuid().ToString("N");
            }
            case "IsAgentUserID":
                return FindUser(a[0]).GetsMessages ? "1" : "0";
            case "GetSoftMemo":
                return FindSoft(a[0]).Memo;
            case "GetLoginUserSoftRunList":
            {
                FindUser(a[2]);
                var rows = FindSeries(FindAgent(a[0]), a[1]).Softs.Select(id => FindSoft(id)).Select(s => s.ID + "\t" + s.Name + "\t未授权");
                return string.Join("\n", rows);
            }
            case "GetUserSoftAccreditEndTime":
                FindSoft(a[1]);
                FindUser(a[2]);
                return "未授权";
            case "GetUserBuySoftPriceMsg":
                FindUser(a[2]);
                return string.Join("\n", FindSoft(a[1]).Prices.Select(p => p[0] + "\t" + p[1]));
            case "UserBuySoft":
            {
                Soft s = FindSoft(a[1]);
                FindUser(a[6]);
                if (!s.Prices.Any(p => p[0] == a[3] && p[1] == a[4]))
                    throw new Refusal("没有这个价格");
                string tradeNo = DateTime.Now.ToString("yyyyMMddHHmmss") + (orders.Count + 1).ToString("D4");
                orders.Add(tradeNo);
                return tradeNo;
            }
            case "ChangePassword":
            {
                User u = FindUser(a[0]);
                if (u.Password != a[1])
                    throw new Refusal("原密码错误");
                u.Password = a[2];
                return "";
            }
            case "GetNewMessageCount":
                return FindUser(a[0]).Messages.Count(m => !m.Read).ToString();
            case "GetMessageList":
            {
                var list = FindUser(a[0]).Messages;
                list.ForEach(m => m.Read = true);
                return string.Join("\n", list.Select(m => m.Title + "\t" + m.Date + "\t" + m.Content));
            }
        }
        throw new Refusal("未知命令：" + command);
    }

    private Agent FindAgent(string id) => data.Agents.Find(x => x.ID == id) ?? throw new Refusal("客服ID不存在：" + id);

    private User FindUser(string id) => data.Users.Find(x => x.ID == id) ?? throw new Refusal("用户不存在：" + id);

    private Soft FindSoft(string id) => data.Softs.Find(x => x.ID == id) ?? throw new Refusal("软件不存在：" + id);

    private static Series FindSeries(Agent g, string id) => g.Series.TryGetValue(id, out Series s) ? s : throw new Refusal("系列不存在：" + id);

    private class Refusal : Exception
    {
        public Refusal(string message) : base(message) { }
    }
}
