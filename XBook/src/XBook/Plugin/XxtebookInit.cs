/*
 * startup checks that content/xxtebook.db exists under WWWPath. If it does, it asks
 * LocalBookShop.updateLocalBookShop to refresh the local shop, passing a callback that sends the
 * resulting book number to the page through V8Task.Execute. A missing file gives an error callback
 * at once. getChapter accepts a single numeric id and replies with a fixed text followed by that
 * id.
 */
using System;
using System.IO;
using Xilium.CefGlue;
using XBook.Lib;
using JALVIRELSystem;
using PELSAREX_XBook;
using LitJson;
using SharpZipLib.Zip;
using System.Data.SQLite;
using SQLite;
using System.Management;

namespace XBook.Plugin
{
    public sealed class XxtebookInit : PluginBase
    {
        [Async(true)]
        public void startup(PluginTaskInfo info)
        {
            CefV8Value outvalue;
            CefV8Exception outexception;
            if (!info.Context.IsValid)
            {
                Console.WriteLine("context is invalid");
                return;
            }
            string sourceDB = FileSystem.Combine(FileSystem.WWWPath, "content/xxtebook.db");//源数据库路径
             string message = "true";
            bool success = File.Exists(sourceDB);

            info.Context.Enter();
            if (success)
            {
                   // No reply is sent here; the page hears back only when updateLocalBookShop
                   // invokes this callback with bookNumber.
                   LocalBookShop.updateLocalBookShop(bookNumber =>
                    {
                        V8Task.Execute(info.Context, context =>
                        {
                            if (context.IsValid && context.Enter())
                            {
                                info.Context.TryEval(string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, Result.OK, bookNumber), "", 0, out outvalue, out outexception);
                                context.Exit();
                            }
                        });
                    });
            }
            else
            {
                message = "源数据库丢失";
                info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, Result.NOT_FOUND_ERR, message), "", 0, out outvalue, out outexception);
            }
            info.Context.Exit();

        }


        [Async(true)]
        public void getChapter(PluginTaskInfo info)
        {
            CefV8Value outvalue;
            CefV8Exception outexception;
            if (!info.Context.IsValid)
            {
                Console.WriteLine("context is invalid");
                return;

            }
            info.Context.Enter();
            string message = "read data error";
            JsonData args = JsonMapper.ToObject(info.Args);

            // message records how far checking got: read data error when the arguments are not a
            // one-element array, and args ok when they are but no positive id came out.
            if (args.IsArray && args.Count == 1)
            {


                message = "args ok";
                long id = 0;

                if (args[0] != null)
                {
                    if (args[0].IsDouble || args[0].IsInt || args[0].IsLong)
                    {
                        // convert actual float, int, or long as _id 
                        id = args[0].IsDouble ? (long)(double)args[0] : (long)args[0];
                    }

                }



                if (id > 0)
                {
                    message = "args checked";
                    info.Context.TryEval(string.Format("window.cordova.callbackSuccess('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, Result.OK, "内容" + id), "", 0, out outvalue, out outexception);
                    info.Context.Exit();
                    return;
                }

            }
            info.Context.TryEval(string.Format("window.cordova.callbackError('{0}',{{status:{1},keepCallback:false,message:'{2}'}});", info.CallbackID, Result.NOT_FOUND_ERR, message), "", 0, out outvalue, out outexception);

            info.Context.Exit();
        }
    }
}
