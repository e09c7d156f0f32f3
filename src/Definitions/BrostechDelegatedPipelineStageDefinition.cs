/*
 * Wraps a caller-supplied delegate as a MongoDB driver pipeline stage. The constructor stores the
 * operator name and the delegate, and Render hands the input's document serializer and the
 * serializer registry to that delegate and returns its rendered stage as is.
 */
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using System;

namespace DorleTor.Definitions
{
    /// <summary>
    /// Самопальный имплемент DelegatedPipelineStageDefinition X_х
    /// </summary>

    internal sealed class BrostechDelegatedPipelineStageDefinition<TInput, TOutput> : PipelineStageDefinition<TInput, TOutput>
    {
        /// <summary>
        /// Runs on every Render call, so one definition can render against different input
        /// serializers.
        /// </summary>
        private Func<IBsonSerializer<TInput>, IBsonSerializerRegistry, RenderedPipelineStageDefinition<TOutput>> _renderer;
        public BrostechDelegatedPipelineStageDefinition(string operatorName, Func<IBsonSerializer<TInput>, IBsonSerializerRegistry, RenderedPipelineStageDefinition<TOutput>> renderer)
        {
            _renderer = renderer;
            OperatorName = operatorName;
        }

        public override string OperatorName { get; }

        public override RenderedPipelineStageDefinition<TOutput> Render(RenderArgs<TInput> args)
        {
            return _renderer(args.DocumentSerializer, args.SerializerRegistry);
        }
    }
}
