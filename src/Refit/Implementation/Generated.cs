/*
 * Implements IRefitClient<TEntity,TKey> on top of Refit. Every CRUD method packs its arguments
 * into an object array and asks the shared IRequestBuilder for a delegate matching the method's
 * name and parameter types. It then calls that delegate with the HttpClient and the array, and
 * awaits the task it returns. Each interface method appears twice, as an explicit implementation
 * reached through the interface and as a public method on the class, and both follow the same
 * steps. The client keeps no state beyond the HttpClient and request builder given to its
 * constructor, so calls need no particular order.
 */
#pragma warning disable CS0105
#pragma warning disable CS0618
#pragma warning disable CS0612
#pragma warning disable CS0169
#pragma warning disable CS1591
#pragma warning disable CS0414
#nullable disable
#pragma warning disable CS8669
namespace Refit.Implementation {
    using System;
    using System.Linq;
    using System.Net.Http;
    using System.Threading.Tasks;

    using global::Refit;
    using global::System.Collections.Generic;
    using global::System.ComponentModel;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Diagnostics;
    using global::System.Reflection;
    using global::System.Runtime.CompilerServices;

    /// <inheritdoc />
    [ExcludeFromCodeCoverage]
    [DebuggerNonUserCode]
    [Lorvivio.ConnectorRefitInternalGenerated.Preserve]
    [Obfuscation(Exclude=true)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    static class GeneratedLorvivio_Connector {

        /// <summary>
        /// Runs once when the module is loaded, because of ModuleInitializer. The body is empty;
        /// DynamicDependency asks the trimmer to keep every member of GeneratedLorvivio_Connector,
        /// including its nested client class.
        /// </summary>
        [ ModuleInitializer]
        [DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(GeneratedLorvivio_Connector))]
        public static void Initialize() {
        }
    

        /// <inheritdoc />
        [ExcludeFromCodeCoverage]
        [DebuggerNonUserCode]
        [Lorvivio.ConnectorRefitInternalGenerated.Preserve]
        [Obfuscation(Exclude=true)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        class LorvivioConnectorClientsIRefitClient<TEntity,TKey> : Lorvivio.Connector.Clients.IRefitClient<TEntity,TKey>
            where TEntity : class {
            /// <summary>
            /// Turns a method name plus parameter types into a callable request delegate. This
            /// class does not store the delegate it gets back, so it asks the builder again on
            /// every call.
            /// </summary>
            readonly IRequestBuilder requestBuilder;

            /// <inheritdoc />
            public HttpClient Client { get; }

            /// <inheritdoc />
            public LorvivioConnectorClientsIRefitClient(HttpClient client, IRequestBuilder requestBuilder)
            {
                // Both dependencies are stored as given without a null check, so a null argument
                // is not detected until a method runs.
                Client = client;
                this.requestBuilder = requestBuilder;
            }
            /// <summary>
            /// Parameter-type signature used by the public GetAllAsync to pick the interface
            /// method. Its single entry must match the argument array. Being static in a generic
            /// class, there is one array per closed TEntity,TKey pair.
            /// </summary>
            static readonly Type[] ______typeParameters = new [] { typeof(CancellationToken) };

            /// <inheritdoc />
            async Task<IEnumerable<TEntity>> Lorvivio.Connector.Clients.IRefitClient<TEntity,TKey>.GetAllAsync(CancellationToken cancellationToken)
            {
                // Array positions correspond to the interface method's parameters; here the token
                // is the only argument, at index 0.
                var arguments = new object[] { cancellationToken };
                var func =
                    requestBuilder.BuildRestResultFuncForMethod("GetAllAsync", ______typeParameters0);
                try
                {
                    // func returns object. The cast assumes Refit produced a
                    // Task<IEnumerable<TEntity>>; any other result type raises
                    // InvalidCastException before anything is awaited.
                    var __result = ((Task<IEnumerable<TEntity>>)func(Client, arguments));
#pragma warning disable CA2007 // TaskWrapper will handle the configuration.
                    // ConfigureAwait(false) resumes without the caller's synchronization context.
                    // A failure from the HTTP call surfaces at this await and flows into the
                    // catch.
                    return await __result.ConfigureAwait(false);
#pragma warning restore CA2007
                }
                catch (Exception __ex)
                {
                    throw __ex;
                }
            }
            /// <summary>
            /// Same single-CancellationToken signature as ______typeParameters, used by the
            /// explicit GetAllAsync; either array identifies the same interface method.
            /// </summary>
            static readonly Type[] ______typeParameters0 = new [] { typeof(CancellationToken) };

            /// <inheritdoc />
            public async Task<IEnumerable<TEntity>> GetAllAsync(CancellationToken cancellationToken)
            {
                // Public twin of the explicit GetAllAsync above. Callers holding the concrete
                // class reach this body and interface callers reach the explicit one; both send
                // the same request.
                var arguments = new object[] { cancellationToken };
                var func =
                    requestBuilder.BuildRestResultFuncForMethod("GetAllAsync", ______typeParameters);
                try
                {
                    var __result = ((Task<IEnumerable<TEntity>>)func(Client, arguments));
#pragma warning disable CA2007 // TaskWrapper will handle the configuration.
                    return await __result.ConfigureAwait(false);
#pragma warning restore CA2007
                }
                catch (Exception __ex)
                {
                    throw __ex;
                }
            }

            /// <inheritdoc />
            async Task<TEntity> Lorvivio.Connector.Clients.IRefitClient<TEntity,TKey>.GetByIdAsync(TKey id, CancellationToken cancellationToken)
            {
                // Order is id, then token, matching the Type[] in the next statement, because
                // positions here map to the interface method's parameters.
                var arguments = new object[] { id, cancellationToken };
                // The Type[] is built with typeof(TKey) at run time. For a client closed over TKey
                // = int, the lookup asks for (int, CancellationToken).
                var func =
                    requestBuilder.BuildRestResultFuncForMethod(
                                            "GetByIdAsync", new Type[] { typeof(TKey), typeof(CancellationToken)});
                try
                {
                    // The delegate's result is cast to Task<TEntity>, and the deserialised entity
                    // is what the caller receives.
                    var __result = ((Task<TEntity>)func(Client, arguments));
#pragma warning disable CA2007 // TaskWrapper will handle the configuration.
                    return await __result.ConfigureAwait(false);
#pragma warning restore CA2007
                }
                catch (Exception __ex)
                {
                    throw __ex;
                }
            }

            /// <inheritdoc />
            public async Task<TEntity> GetByIdAsync(TKey id, CancellationToken cancellationToken)
            {
                // Same request as the explicit GetByIdAsync. A new Type[] is allocated on each
                // call here, unlike GetAllAsync, which reuses a static array.
                var arguments = new object[] { id, cancellationToken };
                var func =
                    requestBuilder.BuildRestResultFuncForMethod(
                                            "GetByIdAsync", new Type[] { typeof(TKey), typeof(CancellationToken)});
                try
                {
                    var __result = ((Task<TEntity>)func(Client, arguments));
#pragma warning disable CA2007 // TaskWrapper will handle the configuration.
                    return await __result.ConfigureAwait(false);
#pragma warning restore CA2007
                }
                catch (Exception __ex)
                {
                    throw __ex;
                }
            }

            /// <inheritdoc />
            async Task<TEntity> Lorvivio.Connector.Clients.IRefitClient<TEntity,TKey>.CreateAsync(TEntity entity, CancellationToken cancellationToken)
            {
                // The entity object is passed to Refit as an argument; turning it into request
                // content is left to Refit and the interface method's definition.
                var arguments = new object[] { entity, cancellationToken };
                var func =
                    requestBuilder.BuildRestResultFuncForMethod(
                                            "CreateAsync", new Type[] { typeof(TEntity), typeof(CancellationToken)});
                try
                {
                    var __result = ((Task<TEntity>)func(Client, arguments));
#pragma warning disable CA2007 // TaskWrapper will handle the configuration.
                    return await __result.ConfigureAwait(false);
#pragma warning restore CA2007
                }
                catch (Exception __ex)
                {
                    throw __ex;
                }
            }

            /// <inheritdoc />
            public async Task<TEntity> CreateAsync(TEntity entity, CancellationToken cancellationToken)
            {
                // Public twin of the explicit CreateAsync. The TEntity returned comes from the
                // response, not from the object passed in.
                var arguments = new object[] { entity, cancellationToken };
                var func =
                    requestBuilder.BuildRestResultFuncForMethod(
                                            "CreateAsync", new Type[] { typeof(TEntity), typeof(CancellationToken)});
                try
                {
                    var __result = ((Task<TEntity>)func(Client, arguments));
#pragma warning disable CA2007 // TaskWrapper will handle the configuration.
                    return await __result.ConfigureAwait(false);
#pragma warning restore CA2007
                }
                catch (Exception __ex)
                {
                    throw __ex;
                }
            }

            /// <inheritdoc />
            async Task<TEntity> Lorvivio.Connector.Clients.IRefitClient<TEntity,TKey>.UpdateAsync(TKey id, TEntity entity, CancellationToken cancellationToken)
            {
                // Three arguments in the order id, entity, token, mirroring the three-element
                // Type[]. TKey and TEntity may be the same type, so only position keeps them
                // apart.
                var arguments = new object[] { id, entity, cancellationToken };
                var func =
                    requestBuilder.BuildRestResultFuncForMethod(
                                            "UpdateAsync", new Type[] { typeof(TKey), typeof(TEntity), typeof(CancellationToken)});
                try
                {
                    var __result = ((Task<TEntity>)func(Client, arguments));
#pragma warning disable CA2007 // TaskWrapper will handle the configuration.
                    return await __result.ConfigureAwait(false);
#pragma warning restore CA2007
                }
                catch (Exception __ex)
                {
                    throw __ex;
                }
            }

            /// <inheritdoc />
            public async Task<TEntity> UpdateAsync(TKey id, TEntity entity, CancellationToken cancellationToken)
            {
                // Public twin of the explicit UpdateAsync, with identical argument packing and
                // signature.
                var arguments = new object[] { id, entity, cancellationToken };
                var func =
                    requestBuilder.BuildRestResultFuncForMethod(
                                            "UpdateAsync", new Type[] { typeof(TKey), typeof(TEntity), typeof(CancellationToken)});
                try
                {
                    var __result = ((Task<TEntity>)func(Client, arguments));
#pragma warning disable CA2007 // TaskWrapper will handle the configuration.
                    return await __result.ConfigureAwait(false);
#pragma warning restore CA2007
                }
                catch (Exception __ex)
                {
                    throw __ex;
                }
            }

            /// <inheritdoc />
            async Task Lorvivio.Connector.Clients.IRefitClient<TEntity,TKey>.DeleteAsync(TKey id, CancellationToken cancellationToken)
            {
                var arguments = new object[] { id, cancellationToken };
                var func =
                    requestBuilder.BuildRestResultFuncForMethod(
                                            "DeleteAsync", new Type[] { typeof(TKey), typeof(CancellationToken)});
                try
                {
                    // No value is returned, so the delegate result is cast to plain Task and
                    // awaited only for completion or failure.
                    var __task = ((Task)func(Client, arguments));
#pragma warning disable CA2007 // TaskWrapper will handle the configuration.
                    await __task.ConfigureAwait(false);
#pragma warning restore CA2007
                }
                catch (Exception __ex)
                {
                    throw __ex;
                }
            }

            /// <inheritdoc />
            public async Task DeleteAsync(TKey id, CancellationToken cancellationToken)
            {
                var arguments = new object[] { id, cancellationToken };
                var func =
                    requestBuilder.BuildRestResultFuncForMethod(
                                            "DeleteAsync", new Type[] { typeof(TKey), typeof(CancellationToken)});
                try
                {
                    // Public twin of the explicit DeleteAsync. A failure from the delegate's task
                    // still propagates even though no value comes back.
                    var __task = ((Task)func(Client, arguments));
#pragma warning disable CA2007 // TaskWrapper will handle the configuration.
                    await __task.ConfigureAwait(false);
#pragma warning restore CA2007
                }
                catch (Exception __ex)
                {
                    throw __ex;
                }
            }
        }
    }
}
namespace Lorvivio.ConnectorRefitInternalGenerated {
    using System;

    /// <summary>
    /// Marker attribute placed on GeneratedLorvivio_Connector and on its nested client. The
    /// AttributeUsage list allows it on classes, structs, enums, members, interfaces and delegates.
    /// </summary>
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Interface | AttributeTargets.Delegate)]
    sealed class PreserveAttribute : System.Attribute
    {
        /// <summary>
        /// Public flag that can be set where the attribute is applied, as in Preserve(AllMembers =
        /// true).
        /// </summary>
        public bool AllMembers;

        /// <summary>
        /// Second settable flag, written the same way, as in Preserve(Conditional = true).
        /// </summary>
        public bool Conditional;
    }
}
