/*
 * Builds LINQ predicate expressions, either by joining existing ones or by compiling C# text at
 * run time. The compiled text is wrapped in a generated class, built in memory, and the expression
 * its static method returns is handed back.
 */
namespace ShopManager.Helpers {
    using Microsoft.CSharp;
    using System;
    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;

    public static class PredicateBuilder {
        /// <summary>
        /// Seeds for chaining: start from True when adding And terms and from False when adding Or
        /// terms, so the seed never changes the result.
        /// </summary>
        public static Expression<Func<T, bool>> True<T>() { return f => true; }
        public static Expression<Func<T, bool>> False<T>() { return f => false; }

        public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> expr1, Expression<Func<T, bool>> expr2) {
            // Invokes expr2 with expr1's parameter, so the combined lambda keeps a single
            // parameter.
            var invokedExpr = Expression.Invoke(expr2, expr1.Parameters.Cast<Expression>());
            return Expression.Lambda<Func<T, bool>>(Expression.OrElse(expr1.Body, invokedExpr), expr1.Parameters);
        }

        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> expr1, Expression<Func<T, bool>> expr2) {
            var invokedExpr = Expression.Invoke(expr2, expr1.Parameters.Cast<Expression>());
            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(expr1.Body, invokedExpr), expr1.Parameters);
        }

        public static Expression<Func<T, bool>> CompilePredicateExpression<T>(string expression) {
            // Only the simple type name is emitted, so T must be reachable through the generated
            // source's using directives, such as a type in BRIRAVIK.Data.
            var className = typeof(T).Name;
            var codeProvider = new CSharpCodeProvider(new Dictionary<string, string> { { "CompilerVersion", "v4.0" } });
            var setup = new CompilerParameters {
                GenerateExecutable = false,
                GenerateInMemory = true,
                IncludeDebugInformation = false
            };
            setup.ReferencedAssemblies.Add("System.dll");
            setup.ReferencedAssemblies.Add("System.Core.dll");
            // This path is checked relative to the current working directory; when the file is
            // absent, the executing assembly is referenced instead.
            if (File.Exists("BRIRAVIK.Data.dll")) {
                setup.ReferencedAssemblies.Add("BRIRAVIK.Data.dll");
            }
            else {
                var location = Assembly.GetExecutingAssembly().Location;
                setup.ReferencedAssemblies.Add(location);
            }
            // For T named Order and the text x => x.Total > 0, the generated method body becomes
            // return (x => x.Total > 0); typed as Expression<Func<Order, bool>>.
            var results = codeProvider.CompileAssemblyFromSource(setup, @"using System;
                using System.Linq;
                using System.Linq.Expressions;
                using BRIRAVIK.Data;

                class ExpressionGenerator
                {
                    public static Expression<Func<" + className + @", bool>> GeneratePredicate()
                    {
                        return (" + expression + @");
                    }
                }");

            // print errors
            var errorText = new StringWriter();
            foreach (CompilerError err in results.Errors) {
                if (!err.IsWarning) {
                    errorText.WriteLine("{0}({1},{2}: error {3}: {4}", err.FileName, err.Line, err.Column, err.ErrorNumber, err.ErrorText);
                }
            }

            var errors = errorText.ToString();
            // Any compile error, warnings aside, throws with every error line as the message.
            // Otherwise the generated method is invoked and its result is cast to the requested
            // type.
            if (errors.Length > 0) {
                throw new ApplicationException(errors);
            }

            // retrieve the static ExpressionGenerator method we just compiled
            return (Expression<Func<T, bool>>)results.CompiledAssembly.GetType("ExpressionGenerator").GetMethod("GeneratePredicate").Invoke(null, null);
        }
    }
}
