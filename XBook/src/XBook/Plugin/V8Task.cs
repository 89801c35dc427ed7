/*
 * Posts a callback, paired with its V8 context, to that context's own task runner. The callback
 * runs later on the context's thread, whatever thread called Execute, and the caller does not
 * wait.
 */
using System;
using Xilium.CefGlue;

namespace XBook.Plugin
{
    /// <summary>
    /// 在页面上下文的线程上稍后执行一个操作, 可从任意线程调用
    /// </summary>
    public sealed class V8Task : CefTask
    {
        private readonly CefV8Context _context;
        private readonly Action<CefV8Context> _action;

        private V8Task(CefV8Context context, Action<CefV8Context> action)
        {
            _context = context;
            _action = action;
        }

        public static void Execute(CefV8Context context, Action<CefV8Context> action)
        {
            context.GetTaskRunner().PostTask(new V8Task(context, action));
        }

        protected override void Execute()
        {
            // The context is passed in but not entered here.
            _action(_context);
        }
    }
}
