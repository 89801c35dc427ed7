/*
 * Routes page calls to plugin methods. A call is accepted only for a public instance method of
 * that name that carries AsyncAttribute and takes one PluginTaskInfo. Accepted calls are queued in
 * a locked list. A call marked false is run at once by Exec, which returns the method's
 * CefV8Value. A call marked true runs when the plugin, itself a CefTask, is posted and Execute
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Xilium.CefGlue;

namespace XBook.Plugin
{
    /// <summary>
    /// 插件调用的结果码 (页面的 cordova 回调中的 status)
    /// </summary>
    public static class Result
    {
        public const int OK = 1;
        public const int NOT_FOUND_ERR = 9;
    }

    /// <summary>
    /// 标记可由页面调用的插件方法; true 表示作为任务排队执行, false 表示立即执行并返回值
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class AsyncAttribute : Attribute
    {
        public AsyncAttribute(bool async)
        {
            Value = async;
        }

        public bool Value { get; private set; }
    }

    /// <summary>
    /// 一次页面调用
    /// </summary>
    public class PluginTaskInfo
    {
        public string CallbackID { get; set; }
        public string Action { get; set; }
        public CefV8Context Context { get; set; }
        public string Args { get; set; }
    }

    /// <summary>
    /// 插件基类: PluginFactory 每个服务只创建一个实例, 所以每次 Init 的调用按序保存,
    /// 立即执行的调用 (Exec) 取最后一个, 排队的任务 (Execute) 取最早的一个。
    /// </summary>
    public abstract class PluginBase : CefTask
    {
        /// <summary>
        /// Every access takes this list's lock, so additions by Init and removals by Exec or
        /// Execute cannot interleave.
        /// </summary>
        private readonly LinkedList<PluginTaskInfo> _calls = new LinkedList<PluginTaskInfo>();

        private MethodInfo Action(string action)
        {
            // The name match is case-sensitive. An overloaded public instance name makes GetMethod
            // throw AmbiguousMatchException.
            MethodInfo method = GetType().GetMethod(action, BindingFlags.Public | BindingFlags.Instance);
            if (method == null || method.GetCustomAttribute<AsyncAttribute>() == null) return null;
            ParameterInfo[] parameters = method.GetParameters();
            // Any other signature is treated as unknown, the same as a missing method.
            return parameters.Length == 1 && parameters[0].ParameterType == typeof(PluginTaskInfo) ? method : null;
        }

        public bool Init(string callbackId, string action, CefV8Context context, string args)
        {
            // A null or unresolved action returns false and queues nothing.
            if (action == null || Action(action) == null) return false;
            lock (_calls)
            {
                _calls.AddLast(new PluginTaskInfo { CallbackID = callbackId, Action = action, Context = context, Args = args });
            }
            return true;
        }

        public bool Async(string action)
        {
            // The action must be one that Init accepts; for any other name Action gives null and
            // this call throws.
            return Action(action).GetCustomAttribute<AsyncAttribute>().Value;
        }

        public CefV8Value Exec()
        {
            PluginTaskInfo info;
            lock (_calls)
            {
                // At least one call must be queued, because Last on an empty list is null. When
                // Exec directly follows its Init, this is the call just added.
                info = _calls.Last.Value;
                _calls.RemoveLast();
            }
            // A method returning anything other than a CefV8Value, including void, yields null.
            return Invoke(info) as CefV8Value;
        }

        protected override void Execute()
        {
            PluginTaskInfo info;
            lock (_calls)
            {
                // Takes the oldest entry, so tasks posted once per accepted call run their calls
                // in arrival order.
                info = _calls.First.Value;
                _calls.RemoveFirst();
            }
            Invoke(info);
        }

        private object Invoke(PluginTaskInfo info)
        {
            try
            {
                return Action(info.Action).Invoke(this, new object[] { info });
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the plugin's own exception with its original stack trace instead of the
                // reflection wrapper; the throw after it is never reached.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        /// <summary>
        /// JavaScript 字符串字面量, quote 为所用的引号
        /// </summary>
        public static string JSString(string text, string quote)
        {
            // Backslashes are escaped first so the escapes added afterwards are not doubled. Only
            // the chosen quote is escaped, so with quote "'" the text it's becomes 'it\'s' and
            // double quotes pass through. Null gives an empty literal. U+2028 and U+2029 are
            // escaped because older JavaScript ends a string literal at them.
            return quote + (text ?? "").Replace("\\", "\\\\").Replace(quote, "\\" + quote)
                .Replace("\r", "\\r").Replace("\n", "\\n").Replace("\u2028", "\\u2028").Replace("\u2029", "\\u2029") + quote;
        }
    }
}
