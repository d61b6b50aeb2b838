using System;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// 页面宿主示例: 代替浏览器创建页面承载的类(控件放在窗体里), 依次执行命令行给出的页面脚本调用,
/// 打印每个返回值和每个事件及其参数, 并像页面脚本那样应答事件.
/// 用法: PageHost 类名 "方法|参数|参数" ...
/// </summary>
static class PageHost
{
    /// <summary>
    /// Loaded by name, so the Zalriza assembly must be resolvable from the application's folder.
    /// </summary>
    static Assembly asm = Assembly.Load("Zalriza");
    static object host;

    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length == 0) { Console.WriteLine("PageHost <class> [\"Method|arg|...\" ...]"); return 1; }
        host = Create(args[0]);
        foreach (string call in args.Skip(1))
        {
            // There is no escaping, so an argument cannot contain '|'.
            string[] p = call.Split('|');
            Call(host, p[0], p.Skip(1).ToArray());
        }
        return 0;
    }

    /// <summary>按名创建; 控件放进一个显示的窗体; 每个事件接到 Raised</summary>
    static object Create(string name)
    {
        // The first type with that simple name is taken from any namespace. No match throws.
        Type t = asm.GetTypes().First(x => x.Name == name);
        object o = Activator.CreateInstance(t);
        if (o is Control c)
        {
            Form f = new Form { Text = name };
            f.Controls.Add(c);
            f.Show();
            // This lets the control create its window and process pending messages before the
            // first call.
            Application.DoEvents();
        }
        // DeclaredOnly keeps inherited Control events such as Click from being hooked.
        foreach (EventInfo e in t.GetEvents(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
        {
            ParameterExpression[] ps = e.EventHandlerType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            Expression body = Expression.Call(typeof(PageHost).GetMethod("Raised", BindingFlags.NonPublic | BindingFlags.Static), Expression.Constant(e.Name),
                Expression.NewArrayInit(typeof(object), ps.Select(p => Expression.Convert(p, typeof(object)))));
            Type ret = e.EventHandlerType.GetMethod("Invoke").ReturnType;
            // Raised must return exactly the delegate's return type. A boxed int cast to double,
            // or null cast to a value type, throws.
            if (ret != typeof(void)) body = Expression.Convert(body, ret);
            e.AddEventHandler(o, Expression.Lambda(e.EventHandlerType, body, ps).Compile());
        }
        return o;
    }

    /// <summary>页面脚本的一次调用: 有 *Interface 的类经由该接口; 打印返回值</summary>
    static object Call(object o, string method, params object[] args)
    {
        // For example, a class named XImpl is called through XInterface when it implements it.
        Type t = o.GetType().GetInterfaces().FirstOrDefault(i => i.Name == o.GetType().Name.Replace("Impl", "Interface")) ?? o.GetType();
        // Overloads are chosen by argument count only.
        MethodInfo m = t.GetMethods().First(x => x.Name == method && x.GetParameters().Length == args.Length);
        // Values from Raised pass through unchanged. Strings become byte[] from Base64, or other
        // types in invariant culture, so "1.5" parses the same in any locale.
        object[] a = m.GetParameters().Select((p, i) => !(args[i] is string s) || p.ParameterType == typeof(string) ? args[i]
            : p.ParameterType == typeof(byte[]) ? Convert.FromBase64String(s) : Convert.ChangeType(s, p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
        object r;
        try { r = m.Invoke(o, a); }
        catch (TargetInvocationException ex) { Console.WriteLine(method + " !! " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message); return null; }
        Console.WriteLine(method + " -> " + (r is byte[] b ? Convert.ToBase64String(b) : r is string[] l ? string.Join(",", l) : r ?? "(null)"));
        return r;
    }

    /// <summary>事件: 打印, 再像页面脚本那样应答</summary>
    static object Raised(string name, object[] a)
    {
        Console.WriteLine("event " + name + "(" + string.Join(", ", a) + ")");
        switch (name)
        {
            case "OnSeal": // czm, yznr, top, left, sealCtrlId: 新建印章控件签名, 回报密文
                object seal = Create("JhSeal_V2");
                // A null result after an exception counts as failure.
                if (Call(seal, "Jh_Signature", a[0], a[1], a[4]) is true)
                    Call(host, "JhMan_Seal_Success", a[0], Call(seal, "Jh_GetAsnBase64Str"));
                else
                    Call(host, "JhMan_Seal_Fail", a[0]);
                return null;
            case "OnVerify": // yznr, asn, sealCtrlId, ...: 新建印章控件验章
                // Jh_Verify takes the asn before yznr, the reverse of the event's order.
                bool ok = Call(Create("JhSeal_V2"), "Jh_Verify", a[1], a[0], a[2]) is true;
                Call(host, "JhMan_OnVerifyFinished");
                return ok;
            case "OnRePos":
                Call(host, "JhMan_OnRePosFinished");
                return null;
            case "OnGetCkzb_Left":
            case "OnGetCkzb_Top":
                return 0;
        }
        return null;
    }
}
