/*
 * Extends MongoDB aggregation builders with Include and Includes, which join documents from
 * another collection by reading a ReferenceForAttribute on the selected view property. Each public
 * method takes the collection and field names from that attribute, lets the caller shape a
 * sub-pipeline, and passes both to CreateLookupPipeline, which emits a $lookup stage rendered
 * lazily. Include then unwinds the joined array into one embedded value, while Includes keeps the
 * matches as an array. Every method returns its input unchanged when the property lacks the
 * attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Brostech;
using DorleTor.Attributes;
using DorleTor.Definitions;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;

namespace DorleTor
{
	public static class MongoExtensions
	{
		/// <summary>
		/// Builds a $lookup stage whose body is rendered only when the surrounding pipeline is,
		/// because the sub-pipeline needs the serializer and registry available at that point.
		/// </summary>
		private static PipelineStageDefinition<TInput, TOutput> CreateLookupPipeline<TInput, TOutput, TProperty>(string collection, string localField, string foreignField, string as_, PipelineDefinition<TProperty, TProperty> definition = null, bool single = true)
		{
			var options = new AggregateLookupOptions<TProperty, TProperty>();

			return new BrostechDelegatedPipelineStageDefinition<TInput, TOutput>(
				"$lookup",
				(inputSerializer, registry) =>
				{
					// get serializer
					var serializer = options.ForeignSerializer ?? inputSerializer as IBsonSerializer<TProperty> ?? registry.GetSerializer<TProperty>();

					// With single set, the sub-pipeline is cut to one document, so three matching
					// foreign documents yield a one-element array for the later unwind.
					if (definition != null && single)
						definition = definition.Limit(1);

					// A null sub-pipeline renders as an empty array; otherwise its stages are
					// rendered with the chosen serializer into BSON documents.
					var pipelineBsonArray =
						definition == null ?
						new BsonArray() :
						new BsonArray(definition.Render(new RenderArgs<TProperty>(serializer, registry)).Documents);

					// The stage carries both the equality match and the sub-pipeline, so the
					// sub-pipeline runs only over foreign documents whose foreignField equals the
					// local localField; results land in as_ and are read back with the registry's
					// TOutput serializer.
					return new RenderedPipelineStageDefinition<TOutput>(
						"$lookup",
						new BsonDocument(
							"$lookup",
							new BsonDocument()
								.Add("from", collection)
								.Add("localField", localField)
								.Add("foreignField", foreignField)
								.Add("as", as_)
								.Add("pipeline", pipelineBsonArray)
								),
						registry.GetSerializer<TOutput>());
				});
		}

		public static IAggregateFluent<TView> Include<TView, TProperty>(this IAggregateFluent<TView> aggregate, Expression<Func<TView, TProperty>> property, Func<PipelineDefinition<TProperty, TProperty>, PipelineDefinition<TProperty, TProperty>> action = null, bool single = true, bool preserve = true)
		{
			var reference = property.GetPropertyInfo().GetCustomAttribute<ReferenceForAttribute>();

			// Without the attribute the call is a no-op, so a chain of Include calls continues
			// unchanged.
			if (reference == null)
				return aggregate;

			// Starts from an empty pipeline so the caller's action can append filters or sorts;
			// with no action the lookup has no extra stages.
			PipelineDefinition<TProperty, TProperty> definition = new EmptyPipelineDefinition<TProperty>();
			if (action != null)
				definition = action(definition);

			var stage = CreateLookupPipeline<TView, TView, TProperty>(reference.Collection, reference.Local, reference.Foreign, reference.As, definition, single);
			// With preserve true, unwind keeps view documents that found no match instead of
			// dropping them; with false they are removed from the result.
			var options = new AggregateUnwindOptions<BsonDocument>() { PreserveNullAndEmptyArrays = preserve };

			// Lookup then unwind turns the as field from an array into a single embedded value;
			// unwind yields BsonDocument, so As re-types the stream to TView.
			return aggregate
				.AppendStage(stage)
				.Unwind(reference.As, options)
				.As<TView>();
		}

		/// <summary>
		/// Same as the overload above, but the action may end in a projection to BsonDocument; its
		/// output is re-typed to TProperty to fit the sub-pipeline type.
		/// </summary>
		public static IAggregateFluent<TView> Include<TView, TProperty>(this IAggregateFluent<TView> aggregate, Expression<Func<TView, TProperty>> property, Func<PipelineDefinition<TProperty, TProperty>, PipelineDefinition<TProperty, BsonDocument>> action, bool single = true, bool preserve = true)
		{
			var reference = property.GetPropertyInfo().GetCustomAttribute<ReferenceForAttribute>();

			if (reference == null)
				return aggregate;

			PipelineDefinition<TProperty, TProperty> definition = new EmptyPipelineDefinition<TProperty>();
			if (action != null)
				definition = action(definition).As<TProperty, BsonDocument, TProperty>();

			var stage = CreateLookupPipeline<TView, TView, TProperty>(reference.Collection, reference.Local, reference.Foreign, reference.As, definition, single);
			var options = new AggregateUnwindOptions<BsonDocument>() { PreserveNullAndEmptyArrays = preserve };

			return aggregate
				.AppendStage(stage)
				.Unwind(reference.As, options)
				.As<TView>();
		}

		/// <summary>
		/// Appends the same lookup and unwind stages to a PipelineDefinition instead of a fluent
		/// aggregate.
		/// </summary>
		public static PipelineDefinition<TView, TView> Include<TView, TProperty>(this PipelineDefinition<TView, TView> definition, Expression<Func<TView, TProperty>> property, Func<PipelineDefinition<TProperty, TProperty>, PipelineDefinition<TProperty, TProperty>> action = null, bool single = true, bool preserve = true)
		{
			var reference = property.GetPropertyInfo().GetCustomAttribute<ReferenceForAttribute>();

			if (reference == null)
				return definition;

			PipelineDefinition<TProperty, TProperty> subDefinition = new EmptyPipelineDefinition<TProperty>();
			if (action != null)
				subDefinition = action(subDefinition);

			var stage = CreateLookupPipeline<TView, TView, TProperty>(reference.Collection, reference.Local, reference.Foreign, reference.As, subDefinition, single);
			var options = new AggregateUnwindOptions<BsonDocument>() { PreserveNullAndEmptyArrays = preserve };

			// Unwind changes the output type to BsonDocument, so the three-type As restores TView
			// as the pipeline's output.
			return definition
				.AppendStage(stage)
				.Unwind(reference.As, options)
				.As<TView, BsonDocument, TView>();
		}

		/// <summary>
		/// PipelineDefinition form of the projecting Include; the projection is re-typed to
		/// TProperty before the lookup is built.
		/// </summary>
		public static PipelineDefinition<TView, TView> Include<TView, TProperty>(this PipelineDefinition<TView, TView> definition, Expression<Func<TView, TProperty>> property, Func<PipelineDefinition<TProperty, TProperty>, PipelineDefinition<TProperty, BsonDocument>> action, bool single = true, bool preserve = true)
		{
			var reference = property.GetPropertyInfo().GetCustomAttribute<ReferenceForAttribute>();

			if (reference == null)
				return definition;

			PipelineDefinition<TProperty, TProperty> subDefinition = new EmptyPipelineDefinition<TProperty>();
			if (action != null)
				subDefinition = action(subDefinition).As<TProperty, BsonDocument, TProperty>();

			var stage = CreateLookupPipeline<TView, TView, TProperty>(reference.Collection, reference.Local, reference.Foreign, reference.As, subDefinition, single);
			var options = new AggregateUnwindOptions<BsonDocument>() { PreserveNullAndEmptyArrays = preserve };

			return definition
				.AppendStage(stage)
				.Unwind(reference.As, options)
				.As<TView, BsonDocument, TView>();
		}

		/// <summary>
		/// Joins every matching foreign document: single is false, so no limit is applied, and no
		/// unwind follows, leaving the matches as an array in the attribute's As field.
		/// </summary>
		public static IAggregateFluent<TView> Includes<TView, TProperty>(this IAggregateFluent<TView> aggregate, Expression<Func<TView, IEnumerable<TProperty>>> property, Func<PipelineDefinition<TProperty, TProperty>, PipelineDefinition<TProperty, TProperty>> action = null)
		{
			var reference = property.GetPropertyInfo().GetCustomAttribute<ReferenceForAttribute>();

			if (reference == null)
				return aggregate;

			PipelineDefinition<TProperty, TProperty> definition = new EmptyPipelineDefinition<TProperty>();
			if (action != null)
				definition = action(definition);

			var stage = CreateLookupPipeline<TView, TView, TProperty>(reference.Collection, reference.Local, reference.Foreign, reference.As, definition, false);

			return aggregate
				.AppendStage(stage)
				.As<TView>();
		}

		/// <summary>
		/// Collection form taking a projecting action; the projected output is re-typed to
		/// TProperty, and all matches stay as an array.
		/// </summary>
		public static IAggregateFluent<TView> Includes<TView, TProperty>(this IAggregateFluent<TView> aggregate, Expression<Func<TView, IEnumerable<TProperty>>> property, Func<PipelineDefinition<TProperty, TProperty>, PipelineDefinition<TProperty, BsonDocument>> action)
		{
			var reference = property.GetPropertyInfo().GetCustomAttribute<ReferenceForAttribute>();

			if (reference == null)
				return aggregate;

			PipelineDefinition<TProperty, TProperty> definition = new EmptyPipelineDefinition<TProperty>();
			if (action != null)
				definition = action(definition).As<TProperty, BsonDocument, TProperty>();

			PipelineStageDefinition<TView, TView> stage = CreateLookupPipeline<TView, TView, TProperty>(reference.Collection, reference.Local, reference.Foreign, reference.As, definition, false);

			return aggregate
				.AppendStage(stage)
				.As<TView>();
		}

		/// <summary>
		/// PipelineDefinition form of Includes; no re-typing is needed since the lookup stage maps
		/// TView to TView.
		/// </summary>
		public static PipelineDefinition<TView, TView> Includes<TView, TProperty>(this PipelineDefinition<TView, TView> definition, Expression<Func<TView, IEnumerable<TProperty>>> property, Func<PipelineDefinition<TProperty, TProperty>, PipelineDefinition<TProperty, TProperty>> action = null)
		{
			var reference = property.GetPropertyInfo().GetCustomAttribute<ReferenceForAttribute>();

			if (reference == null)
				return definition;

			PipelineDefinition<TProperty, TProperty> subDefinition = new EmptyPipelineDefinition<TProperty>();
			if (action != null)
				subDefinition = action(subDefinition);

			PipelineStageDefinition<TView, TView> stage = CreateLookupPipeline<TView, TView, TProperty>(reference.Collection, reference.Local, reference.Foreign, reference.As, subDefinition, false);

			return definition
				.AppendStage(stage);
		}

		public static PipelineDefinition<TView, TView> Includes<TView, TProperty>(this PipelineDefinition<TView, TView> definition, Expression<Func<TView, IEnumerable<TProperty>>> property, Func<PipelineDefinition<TProperty, TProperty>, PipelineDefinition<TProperty, BsonDocument>> action)
		{
			var reference = property.GetPropertyInfo().GetCustomAttribute<ReferenceForAttribute>();

			if (reference == null)
				return definition;

			PipelineDefinition<TProperty, TProperty> subDefinition = new EmptyPipelineDefinition<TProperty>();
			if (action != null)
				subDefinition = action(subDefinition).As<TProperty, BsonDocument, TProperty>();

			PipelineStageDefinition<TView, TView> stage = CreateLookupPipeline<TView, TView, TProperty>(reference.Collection, reference.Local, reference.Foreign, reference.As, subDefinition, false);

			return definition
				.AppendStage(stage);
		}
	}
}
