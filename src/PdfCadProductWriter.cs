/*
 * Serializes a CAD product into a structured document through an IGenericFormatter, and the
 * PublishedDataOutputVersion passed to Write decides the shape of the output. PrepareForWrite runs
 * first and sets the version, the per-type list of exported attributes and unique attribute names.
 * Write then walks the workspace, components, bodies, instances, annotations, supplementals, the
 * occurrence tree, settings, work instructions and animations, inspection planning, views, shared
 * colors and 2D documents, in that order. The per-write fields version, existingViewNames,
 * sharedColors and attributesToExport are read by the helpers, so the helpers depend on being
 * called inside Write. RaceTrak output keys objects by entity id and lists occurrences flat, while
 * the other versions write lists of named items and nest occurrences.
 */
namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Data;
	using System.Diagnostics;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Xml;
	using Selmevex.Core.Framework.CommandSets;
	using Selmevex.Core.Framework.DynamicObjectModel;
	using Selmevex.Core.Framework.Documents;
	using Selmevex.Core.Framework.Formats;
	using Selmevex.Core.Framework.Utility;
	using Selmevex.Core.Framework.Utility.Extensions;
	using Selmevex.Core.Framework.Utility.Math;
	using Selmevex.Core.Framework.Writer;

	/// <summary>
	/// Holds the product and options given to the constructor, plus per-write state that
	/// PrepareForWrite rebuilds on each Write call.
	/// </summary>
	public class PdfCadProductWriter
	{
		private readonly ICadProduct product;
		private readonly IViewImageGenerator viewImageGenerator;
		/// <summary>
		/// Fixed at Local, so view occurrences are written only where their parent is the root
		/// export occurrence, and FormatViews writes only views owned by the root component.
		/// </summary>
		private readonly EScope viewScope = EScope.Local;
		/// <summary>
		/// Written unchanged into the Settings object, with each key as a property name and each
		/// value's ToString() as its text.
		/// </summary>
		private readonly IEnumerable<KeyValuePair<string, object>> exportPreferenceValues;

		/// <summary>
		/// Maps an attribute id to the unique output name PrepareForWrite chose for it. An
		/// attribute gets one when its display name was empty, repeated on the same object type, or
		/// equal to Name or Use Count. AddEntityAttributes uses this name ahead of the display
		/// name. The map is keyed by attribute id only, not by object type.
		/// </summary>
		private readonly Dictionary<DynamicAttributeId, string> alternateAttributeNames =
			new Dictionary<DynamicAttributeId, string>(ExpectedNumberOfAttributes);

		/// <summary>
		/// Set by PrepareForWrite from the outputVersion passed to Write. The helpers read it to
		/// choose between RaceTrak's id-keyed objects and the list-based layout.
		/// </summary>
		private PublishedDataOutputVersion version;
		/// <summary>
		/// Created by PrepareForWrite and set to null at the end of Write. It is passed to every
		/// EntityHelpers.GetEntityName call, so all naming within one export shares the same
		/// dictionary.
		/// </summary>
		private Dictionary<string, bool> existingViewNames;

		/// <summary>
		/// Prepares to export.
		/// </summary>
		public PdfCadProductWriter(
			ICadProduct product,
			IViewImageGenerator viewImageGenerator,
			IEnumerable<KeyValuePair<string, object>> exportPreferenceValues,
			bool exportAssociations,
			IEnumerable<string> allowedAttributeNames,
			IEnumerable<string> allowedSectionNames)
		{
			this.product = product;
			this.viewImageGenerator = viewImageGenerator;
			this.exportPreferenceValues = exportPreferenceValues;
			// Turns the GDT face, edge curve and occurrence association lists on or off in
			// FormatGdt.
			this.exportAssociations = exportAssociations;

			// A null allowedAttributeNames leaves the field null, which PrepareForWrite treats as
			// no attribute filter. Distinct is needed because ToDictionary throws on a repeated
			// key. Lookups are by attribute display name.
			if (allowedAttributeNames != null)
			{
				this.allowedAttributeNames = allowedAttributeNames.Distinct().ToDictionary(s => s, s => s);
			}

			// Stored as given. IsPermittedSection checks it for each section, and an entry of All
			// allows every section.
			this.allowedSectionNames = allowedSectionNames;
		}

		/// <summary>
		/// When null, view and inspection images are embedded as base64 PNG data. When set, images
		/// are saved as PNG files in this folder, and only a relative src is written, made of the
		/// folder's last name and the file name.
		/// </summary>
		public string? ImageSrcTarget { get; set; }

		/// <summary>
		/// Its files are listed only when Write is asked for all data and at least one file exists.
		/// </summary>
		public FileAttachments? Attachments { get; set; }

		/// <summary>
		/// Optional second generator. When set, FormatViews writes an illustration image for each
		/// view alongside the viewImageGenerator image, under the illustration* or illSrc
		/// properties.
		/// </summary>
		public IViewImageGenerator? IllustrationGenerator { get; set; }

		/// <summary>
		/// Wrtites the document.
		/// </summary>
		/// <param name="formatter">Target formatter for the output.</param>
		/// <param name="writeAllData">Controls whether all 3D model data is written (<c>true</c>)
		/// or only 3D annotations and worksteps (<c>false</c>).</param>
		/// <param name="outputVersion">Schema version constant.</param>
		public void Write(
			IGenericFormatter formatter,
			bool writeAllData,
			PublishedDataOutputVersion outputVersion)
		{
			// Created empty for this call and handed to every GenerateEvaluatedNamedView call made
			// for views and animations, so whatever that call stores in it is shared across the
			// whole export.
			Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap = new();

			DataTable? workInstructionTable;
			string tableName;
			// Must run before any formatting. It sets version, the view name dictionary,
			// sharedColors and attributesToExport, which the helpers read, and it returns the work
			// instruction table, which may be null, and its name.
			PrepareForWrite(outputVersion, out workInstructionTable, out tableName);

			var animations = product.Animations;

			formatter.Start();

			formatter.StartObject("product");

			// Without writeAllData, only work instructions, animations, inspection planning,
			// shared colors and 2D documents are written. All model entities, the occurrence tree,
			// settings, attachments and views are skipped.
			if (writeAllData)
			{
				// The workspace is written as a single object directly, not through
				// FormatEntities, so the allowed section names do not apply to it.
				formatter.StartObject("Workspace", product.Workspace.Id);
				FormatEntity(formatter, product.Workspace);
				formatter.EndObject("Workspace");

				FormatEntities(
					formatter,
					"Components",
					"Component",
					product.ComponentsNotDeleted,
					FormatComponent,
					occurrenceIdToSubTreeMap);

				// Bodies are taken from the parts among the non-deleted components and flattened
				// into one collection.
				FormatEntities(
					formatter,
					"Bodies",
					"Body",
					product.ComponentsNotDeleted.OfType<ICadPart>().SelectMany(p => p.Bodies),
					FormatPartBody,
					occurrenceIdToSubTreeMap);

				FormatEntities(
					formatter,
					"Instances",
					"Instance",
					product.InstancesNotDeleted,
					FormatInstance,
					occurrenceIdToSubTreeMap);

				FormatEntities(
					formatter,
					"GdtAnnotations",
					"GdtAnnotation",
					product.GdtAnnotationsNotDeleted,
					FormatGdt,
					occurrenceIdToSubTreeMap);

				FormatEntities(
					formatter,
					"Supplementals",
					"Supplemental",
					product.SupplementalGeometryNotDeleted,
					FormatSupplemental,
					occurrenceIdToSubTreeMap);

				// RaceTrak writes the root occurrence and its whole subtree as one flat
				// Occurrences object keyed by id, plus a RootOccurrenceId property. Other versions
				// write a nested tree starting at the root through FormatOccurrenceNode.
				if (outputVersion == PublishedDataOutputVersion.RaceTrak)
				{
					// With no root component for export, the set is empty, but FormatEntities
					// still opens and closes the Occurrences object.
					var occurrences = product.RootComponentForExport != null
						? Enumerable.Concat(
							    new[] { product.RootOccurrenceForExport },
							    product.RootOccurrenceForExport.GetSubtreeOccurrences()
						    )
						: Enumerable.Empty<ICadOccurrence>();

					if (product.RootComponentForExport != null)
					{
						var rootOccurrence = product.RootOccurrenceForExport;
						formatter.AddObjectProperty(
							"RootOccurrenceId",
							rootOccurrence.Id,
							rootOccurrence.Id.ToString(CultureInfo.InvariantCulture));
					}

					// Deleted occurrences are dropped before formatting.
					FormatEntities(
						formatter,
						"Occurrences",
						"Occurrence",
						occurrences.Where(o => !o.IsDeleted),
						FormatOccurrence,
						occurrenceIdToSubTreeMap);
				}
				else if (product.RootComponentForExport != null)
				{
					FormatOccurrenceNode(formatter, product.RootOccurrenceForExport, occurrenceIdToSubTreeMap);
				}

				// Settings always starts with the application version, followed by every export
				// preference in the order given.
				formatter.StartObject("Settings");
				formatter.AddObjectProperty(
					"SelmevexCoreVersion",
					ApplicationInfo.AppVersionText,
					ApplicationInfo.AppVersionText);

				// Add the export settings.
				foreach (var setting in exportPreferenceValues)
				{
					formatter.AddObjectProperty(
						setting.Key,
						setting.Value,
						setting.Value?.ToString());
				}

				formatter.EndObject("Settings");

				// Each attachment is written as a bare list item that uses the same value for the
				// item and its text.
				if (Attachments is not null && Attachments.Files.Any())
				{
					formatter.StartList("Attachments");
					foreach (var attachment in Attachments.Files)
					{
						formatter.AddBareListItem(attachment, attachment);
					}

					formatter.EndList("Attachments");
				}
			}

			// Original output gets only the legacy WorkSteps section. Every other version gets
			// WorkInstructions, with its scene info and step assignments, followed by the
			// Animations list.
			if (outputVersion == PublishedDataOutputVersion.Original)
			{
				FormatWorksteps(formatter, workInstructionTable, animations, tableName);
			}
			else
			{
				FormatWorkInstructionTableNew(
					formatter,
					workInstructionTable,
					animations,
					tableName);

				FormatAnimations(
					formatter,
					workInstructionTable,
					animations,
					occurrenceIdToSubTreeMap);
			}

			// Written whenever the product has inspection planning, even when writeAllData is
			// false.
			if (product.InspectionPlanning != null)
			{
				FormatInspectionPlanning(formatter, product.InspectionPlanning);
			}

			if (writeAllData)
			{
				FormatViews(formatter);
			}

			// Shared colors are written after the occurrence tree and views because
			// FormatOccurrence fills sharedColors while writing override colors. Written earlier,
			// the list would be missing those entries.
			FormatSharedColors(formatter);

			Format2DDocuments(formatter);

			formatter.EndObject("product");

			formatter.End();

			// Clearing these ties them to a single Write call; the next call rebuilds them in
			// PrepareForWrite.
			existingViewNames = null;
			sharedColors = null;
		}

		/// <summary>
		/// Writes nothing at all, not even an empty list, when no part occurrence had an override
		/// color. Each color becomes a four-item R, G, B, A array, and the flag passed to
		/// WriteNestedArray is true only for the last array.
		/// </summary>
		private void FormatSharedColors(IGenericFormatter formatter)
		{
			if (sharedColors.Count == 0)
			{
				return;
			}

			formatter.StartList("sharedColors");

			var count = sharedColors.Count;

			for (var i = 0; i < count; i++)
			{
				formatter.WriteNestedArray(
					[
						sharedColors[i].R.ToString(CultureInfo.InvariantCulture),
						sharedColors[i].G.ToString(CultureInfo.InvariantCulture),
						sharedColors[i].B.ToString(CultureInfo.InvariantCulture),
						sharedColors[i].A.ToString(CultureInfo.InvariantCulture)
					],
					i == count - 1);
			}

			formatter.EndList("sharedColors");
		}

		/// <summary>
		/// Palette of override colors for one Write call. An occurrence's overrideColor property
		/// holds an index into this list, and FormatSharedColors writes the list in the same order.
		/// </summary>
		private List<Color4f> sharedColors;

		/// <summary>
		/// Returns the index of an equal color already in the list, or appends the color and
		/// returns its new index. For example, writing colors A, B, A in turn gives indices 0, 1, 0
		/// and a list of two entries. IndexOf is a linear scan, so the cost grows with the number
		/// of distinct colors.
		/// </summary>
		private int GetSharedColorIndex(Color4f color)
		{
			var index = sharedColors.IndexOf(color);
			if (index != -1)
				return index;
			sharedColors.Add(color);
			return sharedColors.Count - 1;
		}

		/// <summary>
		/// Writes every non-deleted 2D document with its id, name and page count and an optional
		/// PDF path. Then comes a pages list holding each page's id and attributes, and last the
		/// document's own attributes.
		/// </summary>
		private void Format2DDocuments(IGenericFormatter formatter)
		{
			formatter.StartList("twoDDocuments");
			foreach (var document in ((ICadDocument)product).DocumentsNotDeleted)
			{
				// Write the pages
				var pages = document.Pages.ToArray();

				formatter.StartObject("document");
				formatter.AddObjectProperty("id", document.Id, document.Id.ToString(CultureInfo.InvariantCulture));
				formatter.AddObjectProperty("name", document.Name);
				formatter.AddObjectProperty("pageCount", document.TruePageCount, document.TruePageCount.ToString(CultureInfo.InvariantCulture));
				if (document.PathToPdfFile != null) 
				{
					// Only the file name of the stored PDF path is kept, placed under a PDF
					// folder. For example, a stored path ending in spec.pdf becomes PDF/spec.pdf.
					var pathToPdfFile = $"PDF/{Path.GetFileName(document.PathToPdfFile)}";
					formatter.AddObjectProperty("pathToPdfFile", pathToPdfFile, pathToPdfFile);
				}

				// Writes the page numbers and ids
				formatter.StartList("pages");
				foreach (var page in pages)
				{
					formatter.StartObject("page",page.Id);
					formatter.AddObjectProperty("id", page.Id, page.Id.ToString(CultureInfo.InvariantCulture));
					AddEntityAttributes(formatter, page);
					formatter.EndObject("page");
				}
				formatter.EndList("pages");

				// Writes all the writeable attributes
				AddEntityAttributes(formatter, document);

				formatter.EndObject("document");
			}
			formatter.EndList("twoDDocuments");
		}

		/// <summary>
		/// Links each inspection characteristic to its balloon in the model. It then writes the
		/// characteristic's number, details and optional view id, its camera, its face and GDT
		/// associations, and an optional image.
		/// </summary>
		private void FormatInspectionPlanning(IGenericFormatter formatter, InspectionPlanningInfo inspectionPlanning)
		{
			// Balloon GDT names must parse as GUIDs and must be distinct. Guid.Parse throws on any
			// other name, and ToDictionary throws on a repeated key.
			var balloonOccsFromModel = this.product.AllNonComponentOccurrences.OfType<ICadGdtOccurrence>()
				.Where(o => o.IsBalloon)
				.ToDictionary(
					o => Guid.Parse(o.Gdt.Name),
					o => o); 	// Grouping these by their referenced node's name, which is a guid-string

			formatter.StartObject("InspectionPlanning");

			formatter.StartList("Characteristics");
			foreach (EvaluatedInspectionPlanningRecord inspectionCharacteristic in inspectionPlanning.InspectionPlan)
			{
				formatter.StartObject("Characteristic");
				// Every characteristic needs a balloon whose GDT name parses to the
				// characteristic's Id. A missing entry makes the dictionary indexer throw
				// KeyNotFoundException, which ends the export.
				int balloonOccurrenceId = balloonOccsFromModel[inspectionCharacteristic.Id].Id;
				formatter.AddObjectProperty(
					"BalloonOccurrenceId", balloonOccurrenceId, balloonOccurrenceId.ToString(CultureInfo.InvariantCulture));

				formatter.AddObjectProperty("Number", inspectionCharacteristic.Number, inspectionCharacteristic.Number.ToString(CultureInfo.InvariantCulture));

				InspectionPlanningDetails details = inspectionCharacteristic.Details;
				formatter.AddObjectProperty("Type", details.Type, details.Type);
				formatter.AddObjectProperty("Class", details.InspectionClass, details.InspectionClass);
				formatter.AddObjectProperty("NominalValue", details.NominalValue, details.NominalValue);
				formatter.AddObjectProperty("UpperSpecificationLimit", details.UpperSpecificationLimit, details.UpperSpecificationLimit);
				formatter.AddObjectProperty("LowerSpecificationLimit", details.LowerSpecificationLimit, details.LowerSpecificationLimit);
				formatter.AddObjectProperty("UpperAllowance", details.UpperAllowance, details.UpperAllowance);
				formatter.AddObjectProperty("LowerAllowance", details.LowerAllowance, details.LowerAllowance);
				formatter.AddObjectProperty("UnitDescription", details.UnitDescription, details.UnitDescription.ToString(CultureInfo.InvariantCulture));
				formatter.AddObjectProperty("IsKeyCharacteristic", details.IsKeyCharacteristic, details.IsKeyCharacteristic.ToString(CultureInfo.InvariantCulture));
				formatter.AddObjectProperty("SpecialNote", details.SpecialNote, details.SpecialNote);
				formatter.AddObjectProperty("RequirementText", details.RequirementText, details.RequirementText);

				var view = inspectionCharacteristic.AssociatedView;
				if (view != null)
				{
					formatter.AddObjectProperty("ViewId", view.Id, view.Id.ToString(CultureInfo.InvariantCulture));
				}

				formatter.StartObject("Camera");
				AddCameraProperties(formatter, inspectionCharacteristic.CameraSettings);
				formatter.EndObject("Camera");

				// Groups the associated faces by owning part id, so a part with faces 4 and 9
				// becomes one assoc entry listing both.
				var partIdToFaceIds = new ListMap<int, int>(10);
				foreach (ICadFace face in inspectionCharacteristic.Associations.OfType<ICadFace>())
				{
					partIdToFaceIds.Add(face.OwnerPartId, face.FacePid);
				}

				FormatLegacyFaceAssociations(formatter, partIdToFaceIds);

				var occurrences = inspectionCharacteristic.Associations.OfType<ICadGdtOccurrence>();
				FormatOccurrenceAssociations("GdtAssociations", formatter, occurrences);

				formatter.StartObject("GdtImage");
				// GdtImage is always opened and closed, so a characteristic without a bitmap still
				// gets an empty GdtImage object.
				if (inspectionCharacteristic.OriginalBitmap != null)
				{
					if (ImageSrcTarget == null)
					{
						var base64Data = GetBase64ImageData(out var imageWidth, out var imageHeight, inspectionCharacteristic.OriginalBitmap);
						if (base64Data != null)
						{
							formatter.AddObjectProperty("imageData", base64Data, base64Data);
							formatter.AddObjectProperty("imageWidth", imageWidth, imageWidth);
							formatter.AddObjectProperty("imageHeight", imageHeight, imageHeight);
						}
					}
					else
					{
						// The file name is built from the fixed label and the characteristic
						// number. For example, number 3 gives Inspection Characteristic-3.png
						// before MakeValidFileName adjusts it.
						var source = SaveImageGetSource(
							inspectionCharacteristic.OriginalBitmap,
							"Inspection Characteristic",
							inspectionCharacteristic.Number);

						if (source != null)
						{
							formatter.AddObjectProperty("src", source, source);
						}
					}
				}
				formatter.EndObject("GdtImage");

				formatter.EndObject("Characteristic");
			}
			formatter.EndList("Characteristics");

			formatter.EndObject("InspectionPlanning");
		}

		/// <summary>
		/// Names of the sections that may be filled. A section that checks this list and is not
		/// allowed still gets its container opened and closed, just left empty.
		/// </summary>
		private readonly IEnumerable<string> allowedSectionNames;

		/// <summary>
		/// Determines if the specified sectionName was allowed to be written out.
		/// </summary>
		/// <param name="sectionName">the section to test.</param>
		private bool IsPermittedSection(string sectionName)
		{
			// Always allow.
			if (allowedSectionNames.Contains("All"))
			{
				return true;
			}

			return allowedSectionNames.Contains(sectionName);
		}

		/// <summary>
		/// Writes the original Animations section.
		/// </summary>
		private void FormatWorksteps(
			IGenericFormatter formatter,
			DataTable workInstructionTable,
			IList<IEvaluatedAnimationSequence> animations,
			string tableName)
		{
			// Legacy layout: a TableName, the column header and rows, where each row pairs one
			// workstep with one animation. Without a table, the header list is empty and there is
			// one row per animation instead.
			formatter.StartObject("WorkSteps");

			formatter.AddObjectProperty("TableName", tableName, tableName);

			FormatTableHeader(formatter, workInstructionTable);

			// Formatters without list support get the tr objects written directly inside
			// WorkSteps, with no rows wrapper.
			if (formatter.SupportsLists)
			{
				formatter.StartList("rows");
			}

			if (workInstructionTable != null)
			{
				FormatWorkInstructionTableOriginal(formatter, workInstructionTable, animations);
			}
			else
			{
				FormatWorkInstructionOriginal(formatter, animations);
			}

			if (formatter.SupportsLists)
			{
				formatter.EndList("rows");
			}

			formatter.EndObject("WorkSteps");
		}

		private void FormatWorkInstructionOriginal(
			IGenericFormatter formatter,
			IEnumerable<IEvaluatedAnimationSequence> animations)
		{
			// Rows carry only the animation index and name. FormatTableRow gets no table here, so
			// no cells are written. For three animations, the rows hold indices 0, 1 and 2.
			var animationIndex = 0;
			foreach (var animation in animations)
			{
				FormatTableRow(
					formatter,
					null,
					null,
					new[]
					{
						new KeyValuePair<string, object>("animationIndex", animationIndex),
						new KeyValuePair<string, object>("animationDescription", animation.Name)
					},
					null);
				animationIndex++;
			}
		}

		private void FormatWorkInstructionTableOriginal(
			IGenericFormatter formatter,
			DataTable workInstructionTable,
			IList<IEvaluatedAnimationSequence> animations)
		{
			// A table row is written once for each animation bound to it, and not at all when no
			// animation is bound to it. For example, a row bound to animations 1 and 4 produces
			// two tr entries carrying the same cells. GetAnimationSequenceIndices scans every
			// animation for each row.
			foreach (DataRow row in workInstructionTable.Rows)
			{
				foreach (var animationIndex in GetAnimationSequenceIndices(row, animations))
				{
					var animationName = animations[animationIndex].Name;
					FormatTableRow(
						formatter,
						workInstructionTable,
						row,
						new[]
						{
							new KeyValuePair<string, object>("animationIndex", animationIndex),
							new KeyValuePair<string, object>("animationDescription", animationName)
						},
						null);
				}
			}
		}

		/// <summary>
		/// Writes the work instruction table, the per-step scene information and the step assignments.
		/// </summary>
		private void FormatWorkInstructionTableNew(
			IGenericFormatter formatter,
			DataTable workInstructionTable,
			IList<IEvaluatedAnimationSequence> animations,
			string tableName)
		{
			// The WorkInstructions, WorkInstructionSceneInfo and WorkInstructionStepAssignments
			// objects are always emitted. Each one's contents are written only when
			// IsPermittedSection allows that section.
			formatter.StartObject("WorkInstructions");
			if (IsPermittedSection("WorkInstructions"))
			{
				formatter.AddObjectProperty("TableName", tableName, tableName);

				FormatTableHeader(formatter, workInstructionTable);

				if (formatter.SupportsLists)
				{
					formatter.StartList("rows");
				}

				if (workInstructionTable != null)
				{
					// Reverses the animation-to-row binding, so each row lists the indices of the
					// animations that point at it. For example, animations 0 and 2 both bound to
					// row R give R the list 0, 2. Unlike the Original layout, every row is written
					// exactly once, whatever its animations.
					var rowToAnimationIndexes = new ListMap<DataRow, int>(animations.Count);
					for (var i = 0; i < animations.Count; i++)
					{
						var animation = animations[i];
						if (animation.WorkInstructionRow != null)
						{
							rowToAnimationIndexes.Add(animation.WorkInstructionRow, i);
						}
					}

					foreach (DataRow row in workInstructionTable.Rows)
					{
						FormatTableRow(formatter, workInstructionTable, row, null, rowToAnimationIndexes.GetList(row));
					}
				}

				if (formatter.SupportsLists)
				{
					formatter.EndList("rows");
				}
			}

			formatter.EndObject("WorkInstructions");

			formatter.StartObject("WorkInstructionSceneInfo");
			if (IsPermittedSection("WorkInstructionSceneInfo"))
			{
				// Each scene info becomes an object named after its key. It holds the camera, the
				// ids of visible non-deleted child occurrences, placements and colors. No opacity
				// overrides are passed here.
				foreach (var sceneInfo in product.ProcessPlanning.AdditionalSceneInfoCollection)
				{
					formatter.StartObject(sceneInfo.Key.ToString());

					formatter.StartObject("Camera");
					AddCameraProperties(formatter, sceneInfo.Value.CameraSettings);
					formatter.EndObject("Camera");

					formatter.StartList("VisibleChildOccurrenceIds");
					foreach (var childOccurrence in sceneInfo.Value.VisibleChildOccurrences.Where(o => !o.IsDeleted))
					{
						formatter.AddBareListItem(
							childOccurrence.Id, childOccurrence.Id.ToString(CultureInfo.InvariantCulture));
					}

					formatter.EndList("VisibleChildOccurrenceIds");

					WritePlacementList(
						formatter,
						sceneInfo.Value.PlacementInfo.Select(
							kv => new KeyValuePair<ICadEntity, PlacementInfo>(kv.Key, kv.Value)));

					WriteColorList(
						formatter,
						sceneInfo.Value.ColorInfo.Select(
							kv => new KeyValuePair<ICadEntity, Color4f>(kv.Key, kv.Value)),
						null);

					formatter.EndObject(sceneInfo.Key.ToString());
				}
			}

			formatter.EndObject("WorkInstructionSceneInfo");

			formatter.StartObject("WorkInstructionStepAssignments");
			if (IsPermittedSection("WorkInstructionStepAssignments"))
			{
				// Every non-deleted occurrence in a step assignment must be among
				// product.Occurrences; otherwise the export stops with an exception instead of
				// writing that id.
				var exportedOccurrences = product.Occurrences.ToDictionary(o => o);
				foreach (var stepAssignment in product.ProcessPlanning.StepAssignments)
				{
					var stepName = stepAssignment.Key.ToString();
					var occurrenceIds = new List<int>();
					foreach (var assignment in stepAssignment.Value)
					{
						var occurrence = assignment.Item1;
						if (!occurrence.IsDeleted)
						{
							var isFullyVisible = assignment.Item2;
							if (!exportedOccurrences.ContainsKey(occurrence))
							{
								throw new Exception("Process plan occurrence not found in export document!");
							}

							var id = occurrence.Id;
							// A partially visible occurrence is written with a negated id, so
							// occurrence 42 becomes -42. Deleted occurrences are dropped, and a
							// step whose occurrences are all deleted still gets an empty
							// OccurrenceIds list.
							if (!isFullyVisible)
							{
								id *= -1;
							}

							occurrenceIds.Add(id);
						}
					}

					formatter.StartObject(stepName);
					AddNumericList(formatter, "OccurrenceIds", occurrenceIds);
					formatter.EndObject(stepName);
				}
			}

			formatter.EndObject("WorkInstructionStepAssignments");
		}

		/// <summary>
		/// Returns the positions of every animation whose WorkInstructionRow equals the row, in
		/// animation order. For example, bindings R, S, R give indices 0 and 2 for row R. An empty
		/// result means the row is not written in the Original layout.
		/// </summary>
		private static IEnumerable<int> GetAnimationSequenceIndices(
			DataRow row,
			IEnumerable<IEvaluatedAnimationSequence> animations)
		{
			var indices = new List<int>();
			var index = 0;
			foreach (var animation in animations)
			{
				if (row.Equals(animation.WorkInstructionRow))
				{
					indices.Add(index);
				}

				index++;
			}

			return indices;
		}

		/// <summary>
		/// Writes the new Animations section.
		/// </summary>
		private void FormatAnimations(
			IGenericFormatter formatter,
			DataTable workInstructionTable,
			IEnumerable<IEvaluatedAnimationSequence> animations,
			Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap)
		{
			// Formatters without list support get no Animations list and no hasBoundAnimations or
			// hasUnboundAnimations flags.
			if (!formatter.SupportsLists)
			{
				return;
			}

			var hasUnboundAnimations = false;
			var hasBoundAnimations = false;

			// Maps each DataRow to its position in the table so that an animation can name its
			// workstep by row index. With no table the map is empty, and no workstep property is
			// written.
			var rowCount = workInstructionTable?.Rows.Count ?? 0;
			var rowToIndexMap = new Dictionary<DataRow, int>(rowCount);
			if (workInstructionTable != null)
			{
				for (var i = 0; i < rowCount; i++)
				{
					var row = workInstructionTable.Rows[i];
					rowToIndexMap[row] = i;
				}
			}

			formatter.StartList("Animations");
			if (IsPermittedSection("Animations"))
			{
				foreach (var animation in animations)
				{
					// Each binding is judged against the current table. Both flags are written
					// after the list even when the Animations section is not permitted; in that
					// case both stay false.
					var hasValidBinding = animation.WorkInstructionBinding.IsValid(workInstructionTable);
					FormatAnimation(
						formatter,
						animation,
						rowToIndexMap,
						hasValidBinding,
						occurrenceIdToSubTreeMap);
					if (hasValidBinding)
					{
						hasBoundAnimations = true;
					}
					else
					{
						hasUnboundAnimations = true;
					}
				}
			}

			formatter.EndList("Animations");

			formatter.AddObjectProperty(
				"hasBoundAnimations", hasBoundAnimations, hasBoundAnimations.ToString(CultureInfo.InvariantCulture));
			formatter.AddObjectProperty(
				"hasUnboundAnimations", hasUnboundAnimations, hasUnboundAnimations.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Writes one animation: its name, a binding key when the binding is valid, and a workstep
		/// row index when the bound row is in the table. Then come an InitialState built from the
		/// first valid frame and the frames, each with camera, hide and show lists, placements and
		/// colors.
		/// </summary>
		private void FormatAnimation(
			IGenericFormatter formatter,
			IEvaluatedAnimationSequence animation,
			Dictionary<DataRow, int> rowToIndexMap,
			bool isValidBinding,
			Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap)
		{
			formatter.StartObject("Animation");

			formatter.AddObjectProperty("name", animation.Name, animation.Name);

			if (isValidBinding)
			{
				formatter.AddObjectProperty(
					"bindingKey",
					animation.WorkInstructionBinding.KeyValue,
					animation.WorkInstructionBinding.KeyValue.ToString());
			}

			if (animation.WorkInstructionRow != null && rowToIndexMap.ContainsKey(animation.WorkInstructionRow))
			{
				formatter.AddObjectProperty(
					"workstep",
					rowToIndexMap[animation.WorkInstructionRow],
					rowToIndexMap[animation.WorkInstructionRow].ToString(CultureInfo.InvariantCulture));
			}

			var firstValidFrame = animation.FirstValidFrame;
			if (firstValidFrame != null)
			{
				// InitialState reuses the view writers, so it carries the same VisibleIds,
				// Placement, Color, section cap and disabled clipping lists as a view occurrence.
				formatter.StartObject("InitialState");
				if (formatter.SupportsLists)
				{
					AddCameraProperties(formatter, firstValidFrame.OriginalView);
				}

				FormatViewVisibleAndPlacementAndColorLists(
					formatter,
					firstValidFrame.OriginalView,
					occurrenceIdToSubTreeMap);

				FormatViewVisibleSectionCaps(formatter, firstValidFrame.OriginalView);

				FormatViewDisabledClippingOccurrenceIds(formatter, firstValidFrame.OriginalView);

				formatter.EndObject("InitialState");
			}

			formatter.StartList("frames");
			foreach (var frame in animation)
			{
				formatter.StartObject("frame");
				formatter.AddObjectProperty(
					"name", frame.OriginalView.Name, frame.OriginalView.Name);
				formatter.AddObjectProperty(
					"time", frame.Time, frame.Time.ToString(CultureInfo.InvariantCulture));
				AddCameraProperties(formatter, frame.CameraSettings);

				// Visibility masking data
				if (frame.EntityIdsToHide.Count > 0)
				{
					AddNumericList(formatter, "entitiesToHide", frame.EntityIdsToHide);
				}

				if (frame.EntityIdsToShow.Count > 0)
				{
					AddNumericList(formatter, "entitiesToShow", frame.EntityIdsToShow);
				}

				if (frame.PlacementData.Count > 0)
				{
					formatter.StartList("placement");
					foreach (var placementData in frame.PlacementData)
					{
						var from = placementData.PlacementFrom.Placement;
						var to = placementData.PlacementTo.Placement;
						var coordinateSystem = placementData.PlacementFrom.CoordinateSystem;

						// Placements equal to identity are left out. The p entry drops f, t or fc
						// for each identity matrix, and the whole entry is skipped when all three
						// are identity, so a missing matrix stands for identity.
						var isFromIdentity = from.IsIdentityNoTolerance();
						var isToIdentity = to.IsIdentityNoTolerance();
						var isCoordinateSystemIdentity = coordinateSystem.IsIdentityNoTolerance();

						if (isFromIdentity && isToIdentity && isCoordinateSystemIdentity)
						{
							// No placement data needs to be written in this case.
							continue;
						}

						formatter.StartObject("p");
						formatter.AddObjectProperty(
							"id",
							placementData.Occurrence.Id,
							placementData.Occurrence.Id.ToString(CultureInfo.InvariantCulture));
						if (!isFromIdentity)
						{
							AddNumericList(formatter, "f", from.ToDoubles());
						}

						if (!isToIdentity)
						{
							AddNumericList(formatter, "t", to.ToDoubles());
						}

						if (!isCoordinateSystemIdentity)
						{
							AddNumericList(formatter, "fc", coordinateSystem.ToDoubles());
						}

						formatter.EndObject("p");
					}

					formatter.EndList("placement");
				}

				if (frame.ColorData.Count > 0)
				{
					formatter.StartList("color");
					foreach (var colorData in frame.ColorData)
					{
						formatter.StartObject("c");
						formatter.AddObjectProperty(
							"id",
							colorData.Key.Id,
							colorData.Key.Id.ToString(CultureInfo.InvariantCulture));

						formatter.StartObject("color");

						AddNumericList(
							formatter,
							"rgb",
							new double[]
							{
								colorData.Value.R,
								colorData.Value.G,
								colorData.Value.B,
								colorData.Value.A
							});

						// Each channel is scaled by 255 and truncated to a two-digit hex byte. For
						// example, R 1.0, G 0.5, B 0 and A 1.0 give #FF7F00FF.
						var hex = $"#{(int)(colorData.Value.R * 255):X2}" +
							$"{(int)(colorData.Value.G * 255):X2}" +
							$"{(int)(colorData.Value.B * 255):X2}" +
							$"{(int)(colorData.Value.A * 255):X2}";
						formatter.AddObjectProperty(
							"hex",
							hex,
							hex);

						formatter.EndObject("color");
						formatter.EndObject("c");
					}

					formatter.EndList("color");
				}

				formatter.EndObject("frame");
			}

			formatter.EndList("frames");

			formatter.EndObject("Animation");
		}

		/// <summary>
		/// Writes the camera as scalar properties, then position, up vector and view direction as
		/// numeric lists. Frames, scene info, characteristics and views all pass through here as
		/// ICameraSettings.
		/// </summary>
		private static void AddCameraProperties(IGenericFormatter formatter, ICameraSettings cameraSettings)
		{
			formatter.AddObjectProperty(
				"fov", cameraSettings.FieldOfView, cameraSettings.FieldOfView.ToString(CultureInfo.InvariantCulture));
			formatter.AddObjectProperty(
				"projection", cameraSettings.Projection, cameraSettings.Projection.ToString());
			formatter.AddObjectProperty(
				"targetDistance",
				cameraSettings.TargetDistance,
				cameraSettings.TargetDistance.ToString(CultureInfo.InvariantCulture));
			formatter.AddObjectProperty(
				"windowSize",
				cameraSettings.WindowSize,
				cameraSettings.WindowSize.ToString(CultureInfo.InvariantCulture));
			formatter.AddObjectProperty(
				"xClip", cameraSettings.ClipX, cameraSettings.ClipX.ToString(CultureInfo.InvariantCulture));
			formatter.AddObjectProperty(
				"yClip", cameraSettings.ClipY, cameraSettings.ClipY.ToString(CultureInfo.InvariantCulture));

			AddNumericList(formatter, "position", cameraSettings.Position.ToDoubles());
			AddNumericList(formatter, "upVector", cameraSettings.UpVector.ToDoubles());
			AddNumericList(formatter, "viewDirection", cameraSettings.ViewDirection.ToDoubles());
		}

		/// <summary>
		/// The double and int overloads write the same kind of bare list. Every number is formatted
		/// with the invariant culture, so decimals always use a period.
		/// </summary>
		private static void AddNumericList(IGenericFormatter formatter, string propertyName, IEnumerable<double> collection)
		{
			formatter.StartList(propertyName);
			foreach (var value in collection)
			{
				formatter.AddBareListItem(value, value.ToString(CultureInfo.InvariantCulture));
			}

			formatter.EndList(propertyName);
		}

		private static void AddNumericList(IGenericFormatter formatter, string listName, IEnumerable<int> collection)
		{
			formatter.StartList(listName);
			foreach (var value in collection)
			{
				formatter.AddBareListItem(value, value.ToString(CultureInfo.InvariantCulture));
			}

			formatter.EndList(listName);
		}

		/// <summary>
		/// RaceTrak writes Views as an object with each view keyed by its id; other versions write
		/// a list of View objects. The container is written even when the section is not permitted.
		/// </summary>
		private void FormatViews(IGenericFormatter formatter)
		{
			if (version == PublishedDataOutputVersion.RaceTrak)
			{
				formatter.StartObject("Views");
			}
			else
			{
				formatter.StartList("Views");
			}

			// With viewScope at Local, only views whose owning component is the root export
			// component are written. A view without an owner counts as the root's.
			if (viewScope != EScope.ProcessPlans && IsPermittedSection("Views"))
			{
				// Ids of the user-defined views, used to mark those views with isAuthoredInCore.
				var impViewIds = new HashSet<int>(
					product.UserDefinedViews.Select(v => v.Id));

				foreach (var view in product.Views)
				{
					var ownerComponentId = view.OwnerComponent?.Id ?? product.RootComponentForExport.Id;
					var isRootViewOccurrence = ownerComponentId == product.RootComponentForExport.Id;

					if ((viewScope != EScope.Local) || isRootViewOccurrence)
					{
						var elementName = version == PublishedDataOutputVersion.RaceTrak
							? view.Id.ToString(CultureInfo.InvariantCulture)
							: "View";

						formatter.StartObject(elementName, view.Id);

						// A deleted view name attribute is written as an empty originalName.
						// PrepareForWrite keeps ViewName out of the attribute list, so this
						// property is its only output.
						var viewName = view.IsAttributeDeleted(StandardAttributeIds.ViewName)
							? ""
							: view.NonUniqueName;
						formatter.AddObjectProperty("originalName", viewName, viewName);
						formatter.AddObjectProperty(
							"isDefault", view.IsDefault, view.IsDefault.ToString(CultureInfo.InvariantCulture));

						if (impViewIds.Contains(view.Id))
						{
							formatter.AddObjectProperty(
								"isAuthoredInCore", true, true.ToString(CultureInfo.InvariantCulture));
						}

						formatter.AddObjectProperty(
							"ownerComponentId",
							ownerComponentId,
							ownerComponentId.ToString(CultureInfo.InvariantCulture));

						// Each generator yields either inline base64 data with width and height
						// or, when ImageSrcTarget is set, a saved file referenced by src. Nothing
						// is written when no image comes back.
						if (viewImageGenerator != null)
						{
							if (ImageSrcTarget == null)
							{
								var base64Data = GetImageData(viewImageGenerator, view, out var imageWidth,
									out var imageHeight);
								if (base64Data != null)
								{
									formatter.AddObjectProperty("imageData", base64Data, base64Data);
									formatter.AddObjectProperty("imageWidth", imageWidth, imageWidth);
									formatter.AddObjectProperty("imageHeight", imageHeight, imageHeight);
								}
							}
							else
							{
								var source = SaveImageGetSource(viewImageGenerator, view, "");
								if (source != null)
								{
									formatter.AddObjectProperty("src", source, source);
								}
							}
						}

						if (IllustrationGenerator != null)
						{
							if (ImageSrcTarget == null)
							{
								var base64Data = GetImageData(IllustrationGenerator, view, out var imageWidth,
									out var imageHeight);
								if (base64Data != null)
								{
									formatter.AddObjectProperty("illustrationData", base64Data, base64Data);
									formatter.AddObjectProperty("illustrationWidth", imageWidth, imageWidth);
									formatter.AddObjectProperty("illustrationHeight", imageHeight, imageHeight);
								}
							}
							else
							{
								var source = SaveImageGetSource(IllustrationGenerator, view, "ill");
								if (source != null)
								{
									formatter.AddObjectProperty("illSrc", source, source);
								}
							}
						}

						FormatEntity(formatter, view);

						formatter.EndObject(elementName);
					}
				}
			}

			if (version == PublishedDataOutputVersion.RaceTrak)
			{
				formatter.EndObject("Views");
			}
			else
			{
				formatter.EndList("Views");
			}
		}

		/// <summary>
		/// Returns null with both sizes set to 0 when there is no generator. Otherwise the
		/// generated bitmap is disposed after it has been measured and encoded.
		/// </summary>
		private static string? GetImageData(
			IViewImageGenerator generator,
			INamedView view,
			out string width,
			out string height)
		{
			if (generator is null)
			{
				width = "0";
				height = "0";
				return null;
			}

			using var image = generator.GenerateImage(view);
			return GetBase64ImageData(out width, out height, image);
		}

		/// <summary>
		/// Shared by view and inspection images. A null bitmap gives null data and sizes of 0;
		/// otherwise the bitmap is encoded as base64 PNG and its pixel size is returned as
		/// invariant text.
		/// </summary>
		private static string? GetBase64ImageData(out string width, out string height, Bitmap image)
		{
			if (image is null)
			{
				width = "0";
				height = "0";
				return null;
			}

			width = image.Width.ToString(CultureInfo.InvariantCulture);
			height = image.Height.ToString(CultureInfo.InvariantCulture);
			return ImageHelpers.BitmapToBase64(image, ImageFormat.Png);
		}

		/// <summary>
		/// The base name is the view name, or view.ViewId.Id when the name is longer than 20
		/// characters, with an optional prefix joined by a dash. The file suffix is the view's
		/// entity id, so view Front with id 17 and prefix ill gives ill-Front-17.png. The bitmap is
		/// disposed after saving.
		/// </summary>
		private string? SaveImageGetSource(
			IViewImageGenerator generator,
			INamedView view,
			string prefix)
		{
			if (generator is null)
			{
				return null;             
			}

			using var image = generator.GenerateImage(view);
			var baseName = view.Name.Length > 20 ? view.ViewId.Id.ToString() : view.Name;
			var name = prefix.Length > 0 ? prefix + "-" + baseName : baseName;

			return SaveImageGetSource(image, name, view.Id.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Requires ImageSrcTarget to be set. The PNG is saved in that folder, and the returned
		/// source is the folder's last name plus the file name, for example images/ill-Front-17.png
		/// for a target ending in images.
		/// </summary>
		private string? SaveImageGetSource(
			Bitmap image,
			string baseName,
			string baseNameSuffix)
		{
			if (image is null)
			{
				return null;
			}

			var fileName =
				NameHelpers.MakeValidFileName(baseName + "-" + baseNameSuffix + ".png");
			image.Save(
				Path.Combine(ImageSrcTarget, fileName), ImageFormat.Png);

			return Path.GetFileName(ImageSrcTarget) + "/" + fileName;
		}

		/// <summary>
		/// Writes one collection in the version's layout: RaceTrak uses an object keyed by entity
		/// id, and other versions use a list of itemName objects. The action passed in fills each
		/// entry. The container is always written, but its contents only when the section name is
		/// permitted.
		/// </summary>
		private void FormatEntities(
			IGenericFormatter formatter,
			string collectionElementName,
			string itemName,
			IEnumerable collection,
			Action<IGenericFormatter, ICadEntity> action,
			Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap)
		{
			if (version == PublishedDataOutputVersion.RaceTrak)
			{
				formatter.StartObject(collectionElementName);
				if (IsPermittedSection(collectionElementName))
				{
					foreach (ICadEntity entity in collection)
					{
						var elementName = entity.Id.ToString(CultureInfo.InvariantCulture);
						// View occurrences bypass the action and go through
						// WriteChildViewOccurrence. With the Local scope, only those directly
						// under the root export occurrence are kept.
						if (entity is ICadViewOccurrence viewOcc)
						{
							var isRootView =
								viewScope == EScope.Local && viewOcc.Parent == product.RootOccurrenceForExport;
							if (viewScope == EScope.All || isRootView)
							{
								WriteChildViewOccurrence(
									viewOcc.Parent,
									formatter,
									viewOcc,
									elementName,
									viewOcc.View,
									occurrenceIdToSubTreeMap);
							}
						}
						else
						{
							formatter.StartObject(elementName, entity.Id);

							action(formatter, entity);

							formatter.EndObject(elementName);

							// A part occurrence that still carries a legacy body occurrence id
							// gets a second, sibling entry keyed by that id. The entry describes a
							// Body whose parent is the part occurrence.
							if (entity is ICadPartOccurrence partOccurrence
							    && partOccurrence.BodyOccurrenceIdToSupportLegacyStylePartOccurrence > 0)
							{
								formatter.StartObject(
									partOccurrence.BodyOccurrenceIdToSupportLegacyStylePartOccurrence
										.ToString(),
									partOccurrence.BodyOccurrenceIdToSupportLegacyStylePartOccurrence);

								FormatBodyOccurrenceForLegacyPartOccurrence(formatter, partOccurrence);

								formatter.EndObject(
									partOccurrence.BodyOccurrenceIdToSupportLegacyStylePartOccurrence
										.ToString());
							}
						}
					}

					// After the Occurrences entries, every user-defined view is appended as a view
					// occurrence of the root. WriteChildViewOccurrence creates an occurrence for
					// each of them.
					if (viewScope != EScope.ProcessPlans && collectionElementName == "Occurrences")
					{
						// Rest views. Root only.
						foreach (var view in product.UserDefinedViews)
						{
							WriteChildViewOccurrence(
								product.RootOccurrenceForExport,
								formatter,
								null,
								null,
								view,
								occurrenceIdToSubTreeMap);
						}
					}
				}

				formatter.EndObject(collectionElementName);
			}
			else // Original
			{
				// Non-RaceTrak versions skip the view occurrence and legacy body handling; each
				// entity just goes through action.
				formatter.StartList(collectionElementName);
				if (IsPermittedSection(collectionElementName))
				{
					foreach (ICadEntity entity in collection)
					{
						formatter.StartObject(itemName, entity.Id);

						action(formatter, entity);

						formatter.EndObject(itemName);
					}
				}

				formatter.EndList(collectionElementName);
			}
		}

		/// <summary>
		/// Writes a component occurrence and, recursively, its child assembly nodes as nested
		/// Occurrence objects. A deleted occurrence returns before anything is written, so its
		/// whole subtree is dropped. Every written node gets GdtAnnotations, Supplementals and
		/// Occurrences lists even when they are empty.
		/// </summary>
		private void FormatOccurrenceNode(
			IGenericFormatter formatter, ICadComponentOccurrence occurrence,
			Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap)
		{
			if (occurrence.IsDeleted)
			{
				return;
			}

			formatter.StartObject("Occurrence", occurrence.Id);

			FormatOccurrence(formatter, occurrence);
			WriteChildOccurrences(formatter, "GdtAnnotations", "Gdt", occurrence.GdtNodes);
			WriteChildOccurrences(formatter, "Supplementals", "Supplemental", occurrence.SupplementalGeometryNodes);

			WriteChildViewOccurrences(
				occurrence,
				formatter,
				"Views",
				"View",
				occurrence.ViewNodes,
				occurrenceIdToSubTreeMap);

			formatter.StartList("Occurrences");
			if (occurrence is ICadAssemblyOccurrence assemblyOccurrence)
			{
				foreach (ICadComponentOccurrence node in assemblyOccurrence.Nodes)
				{
					FormatOccurrenceNode(formatter, node, occurrenceIdToSubTreeMap);
				}
			}

			formatter.EndList("Occurrences");

			formatter.EndObject("Occurrence");
		}

		/// <summary>
		/// Deleted children are skipped, and each remaining child is written through
		/// FormatOccurrence inside its own named object.
		/// </summary>
		private void WriteChildOccurrences(
			IGenericFormatter formatter,
			string listName,
			string objectName,
			IEnumerable childCollection)
		{
			formatter.StartList(listName);
			foreach (ICadChildOccurrence childOccurrence in childCollection)
			{
				if (!childOccurrence.IsDeleted)
				{
					formatter.StartObject(objectName, childOccurrence.Id);

					FormatOccurrence(formatter, childOccurrence);

					formatter.EndObject(objectName);
				}
			}

			formatter.EndList(listName);
		}

		/// <summary>
		/// At the root export occurrence, the user-defined views come first, each with a newly
		/// created occurrence, followed by the non-deleted view nodes. Under the Local scope, every
		/// other parent gets an empty Views list.
		/// </summary>
		private void WriteChildViewOccurrences(
			ICadComponentOccurrence parent,
			IGenericFormatter formatter,
			string listName,
			string objectName,
			IEnumerable<ICadViewOccurrence> childCollection,
			Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap)
		{
			if (viewScope == EScope.ProcessPlans)
			{
				return;
			}

			formatter.StartList(listName);
			var includeRootViews = parent == product.RootOccurrenceForExport;

			if (includeRootViews)
			{
				foreach (INamedView view in product.UserDefinedViews)
				{
					WriteChildViewOccurrence(
						parent,
						formatter,
						null,
						objectName,
						view,
						occurrenceIdToSubTreeMap);
				}
			}

			if (viewScope == EScope.All || includeRootViews)
			{
				foreach (ICadViewOccurrence childOccurrence in childCollection)
				{
					if (!childOccurrence.IsDeleted)
					{
						WriteChildViewOccurrence(
							parent,
							formatter,
							childOccurrence,
							objectName,
							childOccurrence.View,
							occurrenceIdToSubTreeMap);
					}
				}
			}

			formatter.EndList(listName);
		}

		private void WriteChildViewOccurrence(
			ICadComponentOccurrence parent,
			IGenericFormatter formatter,
			ICadViewOccurrence? childOccurrence,
			string objectName,
			INamedView originalView,
			Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap)
		{
			// Some code paths (non-local view scopes) generate views
			// without an actual occurrence.

			var view = originalView;

			// A view without an occurrence gets one created on the root export occurrence, and
			// RaceTrak then keys the object by that new id. A view that does have an occurrence is
			// transformed relative to its parent occurrence before its camera and clipping data
			// are read.
			if (childOccurrence is null)
			{
				childOccurrence = product.CreateViewOccurrence(originalView, product.RootOccurrenceForExport);

				if (version == PublishedDataOutputVersion.RaceTrak)
				{
					objectName = childOccurrence.Id.ToString(CultureInfo.InvariantCulture);
				}
			}
			else
			{
				view = originalView.TransformWithRespectToOwnerOccurrence(parent, product);
			}

			formatter.StartObject(objectName, childOccurrence.Id);

			if (formatter.SupportsLists)
			{
				AddCameraProperties(formatter, view);

				var clippingPlanes = view.ClippingPlanes.ToArray();
				var planesCount = clippingPlanes.Length;
				// The margin and the clippingPlanes list appear only when the view has at least
				// one plane. Each plane is written as a point p and a normal n, both as lists of
				// numbers.
				if (planesCount > 0)
				{
					if (view.ClippingPlaneInfo != null)
					{
						formatter.AddObjectProperty(
							"margin", view.ClippingPlaneInfo.margin, view.ClippingPlaneInfo.margin.ToString(CultureInfo.InvariantCulture));
					}

					formatter.StartList("clippingPlanes");
					for (var j = 0; j < planesCount; j++)
					{
						formatter.StartObject("plane");
						formatter.StartList("p");
						foreach (var item in clippingPlanes[j].PointOnPlane.ToDoubles())
						{
							formatter.AddBareListItem(item, item.ToString(CultureInfo.InvariantCulture));
						}

						formatter.EndList("p");
						formatter.StartList("n");
						foreach (var item in clippingPlanes[j].NormalVector.ToDoubles())
						{
							formatter.AddBareListItem(item, item.ToString(CultureInfo.InvariantCulture));
						}

						formatter.EndList("n");
						formatter.EndObject("plane");
					}

					formatter.EndList("clippingPlanes");
				}
			}

			FormatOccurrence(formatter, childOccurrence);

			FormatViewVisibleAndPlacementAndColorLists(formatter, view, occurrenceIdToSubTreeMap);

			FormatViewVisibleSectionCaps(formatter, view);

			FormatViewDisabledClippingOccurrenceIds(formatter, view);

			formatter.EndObject(objectName);
		}

		private void FormatViewVisibleAndPlacementAndColorLists(
			IGenericFormatter formatter,
			INamedView view,
			Dictionary<int, ICadOccurrence[]> occurrenceIdToSubTreeMap)
		{
			if (formatter.SupportsLists)
			{
				// The view is evaluated against the product to find which occurrences are visible,
				// their placements, and the color and opacity overrides. All three lists require
				// list support.
				var evaluatedView = product.GenerateEvaluatedNamedView(view, occurrenceIdToSubTreeMap);

				formatter.StartList("VisibleIds");
				foreach (var kvp in evaluatedView.GetOnlyFullyVisibleOccurrences())
				{
					var entity = kvp.Key;
					var fullyVisible = kvp.Value;
					var id = entity.Id;
					// Only instances are negated, so a partially visible instance 15 is written as
					// -15. Other entity types keep their positive id even when not fully visible.
					if (!fullyVisible && entity.TypeOfEntity == EntityType.Instance)
					{
						// Negative id indicates transparent instance.
						id *= -1;
					}

					formatter.AddBareListItem(id, id.ToString(CultureInfo.InvariantCulture));
				}

				formatter.EndList("VisibleIds");

				WritePlacementList(formatter, evaluatedView.GetPlacement());

				WriteColorList(formatter, evaluatedView.GetAllColorOverrides(), evaluatedView.GetAllOpacityOverrides());
			}
		}

		private void WritePlacementList(
			IGenericFormatter formatter, IEnumerable<KeyValuePair<ICadEntity, PlacementInfo>> placement)
		{
			formatter.StartList("Placement");
			foreach (KeyValuePair<ICadEntity, PlacementInfo> p in placement)
			{
				// The coordinate system and the placement are combined into one matrix. Entities
				// whose combined matrix is exactly identity are omitted, and the rest have their
				// translation scaled by FormatMatrixAsList.
				var m = p.Value.CoordinateSystem.Multiply(p.Value.Placement);

				var isIdentity = m.IsIdentityNoTolerance();
				if (!isIdentity)
				{
					formatter.StartObject("p");
					formatter.AddObjectProperty("id", p.Key.Id, p.Key.Id.ToString(CultureInfo.InvariantCulture));
					FormatMatrixAsList(formatter, m, "m");
					formatter.EndObject("p");
				}
			}

			formatter.EndList("Placement");
		}

		/// <summary>
		/// Color overrides give a full R, G, B, A list plus hex. Opacity overrides follow as extra
		/// c entries whose rgb list holds only the opacity and whose hex has zero color bytes;
		/// opacity 0.5, for example, gives #0000007F. An entity with both kinds of override appears
		/// twice.
		/// </summary>
		private void WriteColorList(
			IGenericFormatter formatter,
			IEnumerable<KeyValuePair<ICadEntity, Color4f>> color,
			IEnumerable<KeyValuePair<ICadEntity, float>>? opacity = null)
		{
			formatter.StartList("Color");
			foreach (KeyValuePair<ICadEntity, Color4f> p in color)
			{
				formatter.StartObject("c");
				var entity = p.Key;
				formatter.AddObjectProperty(
					"id", entity.Id, entity.Id.ToString(CultureInfo.InvariantCulture));

				formatter.StartObject("color");
				formatter.StartList("rgb");
				formatter.AddBareListItem(p.Value.R, p.Value.R.ToString(CultureInfo.InvariantCulture));
				formatter.AddBareListItem(p.Value.G, p.Value.G.ToString(CultureInfo.InvariantCulture));
				formatter.AddBareListItem(p.Value.B, p.Value.B.ToString(CultureInfo.InvariantCulture));
				formatter.AddBareListItem(p.Value.A, p.Value.A.ToString(CultureInfo.InvariantCulture));
				formatter.EndList("rgb");

				var hex = $"#{(int)(p.Value.R * 255):X2}" +
					$"{(int)(p.Value.G * 255):X2}" +
					$"{(int)(p.Value.B * 255):X2}" +
					$"{(int)(p.Value.A * 255):X2}";

				formatter.AddObjectProperty("hex", hex, hex);

				formatter.EndObject("color");
				formatter.EndObject("c");
			}

			if (opacity != null)
			{
				foreach (KeyValuePair<ICadEntity, float> p in opacity)
				{
					formatter.StartObject("c");
					var entity = p.Key;
					formatter.AddObjectProperty(
						"id",
						entity.Id,
						entity.Id.ToString(CultureInfo.InvariantCulture));

					formatter.StartObject("color");
					formatter.StartList("rgb");
					formatter.AddBareListItem(p.Value, p.Value.ToString(CultureInfo.InvariantCulture));
					formatter.EndList("rgb");

					var hex = $"#000000{(int)(p.Value * 255):X2}";
					formatter.AddObjectProperty("hex", hex, hex);
					formatter.EndObject("color");
					formatter.EndObject("c");
				}
			}

			formatter.EndList("Color");
		}


		private void FormatMatrixAsList(IGenericFormatter formatter, Matrix4x4 m, string listName)
		{
			// Works on a new matrix filled from m, so the caller's matrix keeps its values. Only
			// the translation is multiplied by 1000, so a translation of (1.5, 0, 0) is written as
			// 1500, while rotation and scale entries are written as they are.
			var modifiedM = new Matrix4x4();
			modifiedM.Set(m);
			modifiedM.SetTranslate(m.GetTranslate().Scale(1000)); // convert from inch to mil

			AddNumericList(formatter, listName, modifiedM.ToDoubles());
		}

		private void FormatViewVisibleSectionCaps(
			IGenericFormatter formatter,
			INamedView view)
		{
			// Writes the ids of the section cap geometry the view shows; the list is present,
			// possibly empty, for every list-capable formatter.
			if (formatter.SupportsLists)
			{
				formatter.StartList("VisibleSectionCapIds");
				foreach (ICadSupplementalGeometry cap in view.SectionCapGeometry)
				{
					formatter.AddBareListItem(cap.Id, cap.Id.ToString(CultureInfo.InvariantCulture));
				}

				formatter.EndList("VisibleSectionCapIds");
			}
		}

		private void FormatViewDisabledClippingOccurrenceIds(
			IGenericFormatter formatter,
			INamedView view)
		{
			// The list is left out entirely when there is no clipping info or it names no
			// occurrences, unlike VisibleSectionCapIds, which is written even when empty.
			if (formatter.SupportsLists && view.ClippingPlaneInfo != null && view.ClippingPlaneInfo.disabledClippingOccurrenceIds.Count > 0)
			{
				formatter.StartList("DisabledClippingOccurrenceIds");
				foreach (var occId in view.ClippingPlaneInfo.disabledClippingOccurrenceIds)
				{
					formatter.AddBareListItem(occId, occId.ToString(CultureInfo.InvariantCulture));
				}
				formatter.EndList("DisabledClippingOccurrenceIds");
			}
		}

		// Writes common entity properties and attributes.
		private void FormatEntity(IGenericFormatter formatter, ICadEntity entity)
		{
			FormatCommonEntityProperties(formatter, entity);
			AddEntityAttributes(formatter, entity);
		}

		// Writes common entity properties without attributes.
		private void FormatCommonEntityProperties(IGenericFormatter formatter, ICadEntity entity)
		{
			// The name comes from EntityHelpers with the shared view name dictionary, the same
			// call that occurrences use.
			var name = EntityHelpers.GetEntityName(entity, existingViewNames);
			formatter.AddObjectProperty("name", name, name);
			formatter.AddObjectProperty(
				"cadEntityId", entity.Id, entity.Id.ToString(CultureInfo.InvariantCulture));
			formatter.AddObjectProperty("typeOfEntity", entity.TypeOfEntity, entity.TypeOfEntity.ToString());

			// Generated section caps also carry their SectionCapPartOccurrenceId as
			// partOccurrenceId.
			if (entity is ICadSupplementalGeometry supplementalGeometry && supplementalGeometry.IsGeneratedCap)
			{
				formatter.AddObjectProperty(
					"partOccurrenceId",
					supplementalGeometry.SectionCapPartOccurrenceId,
					supplementalGeometry.SectionCapPartOccurrenceId.ToString(CultureInfo.InvariantCulture));
			}
		}

		/// <summary>
		/// Used for nested and flat occurrence output and for view occurrences. Component
		/// occurrences get componentId and may also get instanceId, initialTransform and an
		/// overrideColor index. Any other entity is cast to ICadChildOccurrence and gets
		/// referencedId, so any other type throws InvalidCastException. parentId is added only for
		/// RaceTrak.
		/// </summary>
		private void FormatOccurrence(IGenericFormatter formatter, ICadEntity entity)
		{
			var name = EntityHelpers.GetEntityName(entity, existingViewNames);
			formatter.AddObjectProperty("name", name, name);
			formatter.AddObjectProperty(
				"cadEntityId", entity.Id, entity.Id.ToString(CultureInfo.InvariantCulture));

			if (entity is ICadComponentOccurrence componentOccurrence)
			{
				if (componentOccurrence.Parent != null && version == PublishedDataOutputVersion.RaceTrak)
				{
					formatter.AddObjectProperty(
						"parentId",
						componentOccurrence.Parent.Id,
						componentOccurrence.Parent.Id.ToString(CultureInfo.InvariantCulture));
				}

				formatter.AddObjectProperty(
					"componentId",
					componentOccurrence.DagComponent.Id,
					componentOccurrence.DagComponent.Id.ToString(CultureInfo.InvariantCulture));

				if (componentOccurrence.Instance != null)
				{
					// The instance transform, with its translation scaled, is written only when
					// process planning has additional scene info.
					if (product.ProcessPlanning.HasAdditionalSceneInfo())
					{
						FormatMatrixAsList(
							formatter,
							componentOccurrence.InstanceTransform,
							"initialTransform");
					}

					formatter.AddObjectProperty(
						"instanceId",
						componentOccurrence.Instance.Id,
						componentOccurrence.Instance.Id.ToString(CultureInfo.InvariantCulture));
				}

				if (componentOccurrence is ICadPartOccurrence {OverrideColor: not null} partOccurrence )
				{
					// The color is stored once in sharedColors, and the occurrence refers to it by
					// index, which FormatSharedColors resolves by position.
					var colorIndex = GetSharedColorIndex(partOccurrence.OverrideColor);
					formatter.AddObjectProperty(
						"overrideColor", 
						colorIndex,
						colorIndex.ToString(CultureInfo.InvariantCulture));
				}
			}
			else
			{
				var childOccurrence = (ICadChildOccurrence)entity;
				if (childOccurrence.Parent != null && version == PublishedDataOutputVersion.RaceTrak)
				{
					formatter.AddObjectProperty(
						"parentId",
						childOccurrence.Parent.Id,
						childOccurrence.Parent.Id.ToString(CultureInfo.InvariantCulture));
				}

				formatter.AddObjectProperty(
					"referencedId",
					childOccurrence.ReferencedEntity.Id,
					childOccurrence.ReferencedEntity.Id.ToString(CultureInfo.InvariantCulture));
			}

			formatter.AddObjectProperty("typeOfEntity", entity.TypeOfEntity, entity.TypeOfEntity.ToString());

			AddEntityAttributes(formatter, entity);
		}

		/// <summary>
		/// Builds a Body entry from the part occurrence itself. The legacy body id becomes
		/// cadEntityId, the part occurrence becomes the parent, its component becomes the
		/// referenced entity, and the part occurrence's attributes are repeated.
		/// </summary>
		private void FormatBodyOccurrenceForLegacyPartOccurrence(
			IGenericFormatter formatter, ICadPartOccurrence partOccurrence)
		{
			var name = EntityHelpers.GetEntityName(partOccurrence, existingViewNames);
			formatter.AddObjectProperty("name", name, name);
			formatter.AddObjectProperty(
				"cadEntityId",
				partOccurrence.BodyOccurrenceIdToSupportLegacyStylePartOccurrence,
				partOccurrence.BodyOccurrenceIdToSupportLegacyStylePartOccurrence.ToString(
					CultureInfo.InvariantCulture));
			formatter.AddObjectProperty(
				"parentId", partOccurrence.Id, partOccurrence.Id.ToString(CultureInfo.InvariantCulture));
			formatter.AddObjectProperty(
				"referencedId",
				partOccurrence.DagComponent.Id,
				partOccurrence.DagComponent.Id.ToString(CultureInfo.InvariantCulture));

			formatter.AddObjectProperty(
				"typeOfEntity",
				EntityType.Body,
				EntityType.Body.ToString());

			AddEntityAttributes(formatter, partOccurrence);
		}

		/// <summary>
		/// Writes the min and max corners as three-number lists inside a bBox object.
		/// </summary>
		private static void AddBoundingBox(IGenericFormatter formatter, BBox bBox)
		{
			formatter.StartObject("bBox");

			formatter.StartList("min");
			formatter.AddBareListItem(bBox.Min.X, bBox.Min.X.ToString(CultureInfo.InvariantCulture));
			formatter.AddBareListItem(bBox.Min.Y, bBox.Min.Y.ToString(CultureInfo.InvariantCulture));
			formatter.AddBareListItem(bBox.Min.Z, bBox.Min.Z.ToString(CultureInfo.InvariantCulture));
			formatter.EndList("min");

			formatter.StartList("max");
			formatter.AddBareListItem(bBox.Max.X, bBox.Max.X.ToString(CultureInfo.InvariantCulture));
			formatter.AddBareListItem(bBox.Max.Y, bBox.Max.Y.ToString(CultureInfo.InvariantCulture));
			formatter.AddBareListItem(bBox.Max.Z, bBox.Max.Z.ToString(CultureInfo.InvariantCulture));
			formatter.EndList("max");

			formatter.EndObject("bBox");
		}

		/// <summary>
		/// useCount comes from PostDeleteUseCount. PrepareForWrite filters UseCount out of the
		/// attribute list, so this is the only place it appears, and it is left out when the
		/// attribute is deleted.
		/// </summary>
		private void FormatComponent(IGenericFormatter formatter, ICadEntity entity)
		{
			var component = (ICadDagComponent)entity;
			FormatCommonEntityProperties(formatter, entity);
			if (!component.IsAttributeDeleted(StandardAttributeIds.UseCount))
			{
				var useCount = component.PostDeleteUseCount;
				formatter.AddObjectProperty("useCount", useCount, useCount.ToString(CultureInfo.InvariantCulture));
			}

			AddEntityAttributes(formatter, entity);
		}

		/// <summary>
		/// The meshId written is the body's own id, and the bounding box comes from its mesh. An
		/// entity that is not a body writes nothing and trips the assertion in debug builds.
		/// </summary>
		private void FormatPartBody(IGenericFormatter formatter, ICadEntity entity)
		{
			if (entity is not ICadBody body)
			{
				Debug.Assert(false);
				return;
			}

			FormatCommonEntityProperties(formatter, entity);
			var bBox = body.GetMesh().GetBBox();
			formatter.AddObjectProperty(
				"meshId", body.Id, body.Id.ToString(CultureInfo.InvariantCulture));
			AddBoundingBox(formatter, bBox);

			AddEntityAttributes(formatter, entity);
		}

		/// <summary>
		/// componentId is the id of the entity the instance references.
		/// </summary>
		private void FormatInstance(IGenericFormatter formatter, ICadEntity entity)
		{
			var entityInstance = (ICadInstance)entity;
			FormatCommonEntityProperties(formatter, entity);
			formatter.AddObjectProperty(
				"componentId",
				entityInstance.ReferencedEntity.Id,
				entityInstance.ReferencedEntity.Id.ToString(CultureInfo.InvariantCulture));
			AddEntityAttributes(formatter, entity);
		}

		/// <summary>
		/// With IncludeExtraInformation, the GDT is wrapped in an extra Gdt object inside the item
		/// FormatEntities already opened. The association lists are written only when the
		/// constructor's exportAssociations was true.
		/// </summary>
		private void FormatGdt(IGenericFormatter formatter, ICadEntity entity)
		{
			var gdt = (ICadGdtAnnotation)entity;
			if (formatter.IncludeExtraInformation)
			{
				formatter.StartObject("Gdt", gdt.Id);
			}

			FormatEntity(formatter, entity);

			if (exportAssociations)
			{
				FormatGdtFaceAssociations(formatter, gdt);
				FormatGdtEdgeCurveAssociations(formatter, gdt);
				FormatGdtOccurrenceAssociations(formatter, gdt);
			}

			if (formatter.IncludeExtraInformation)
			{
				formatter.EndObject("Gdt");
			}
		}

		private void FormatSupplemental(IGenericFormatter formatter, ICadEntity entity)
		{
			FormatEntity(formatter, entity);
		}

		/// <summary>
		/// Each part id becomes one assoc entry with all its face ids. For example, part 5 with
		/// faces 2 and 8 gives partId 5 and faceIds 2, 8.
		/// </summary>
		private static void FormatLegacyFaceAssociations(
			IGenericFormatter formatter,
			IEnumerable<KeyValuePair<int, List<int>>> partToFaceIds)
		{
			formatter.StartList("FaceAssociations");

			foreach (var partFacesKvp in partToFaceIds)
			{
				formatter.StartObject("assoc");
				formatter.AddObjectProperty(
					"partId",
					partFacesKvp.Key,
					partFacesKvp.Key.ToString(CultureInfo.InvariantCulture));
				formatter.StartList("faceIds");

				foreach (int face in partFacesKvp.Value)
				{
					formatter.AddBareListItem(face, face.ToString(CultureInfo.InvariantCulture));
				}

				formatter.EndList("faceIds");
				formatter.EndObject("assoc");
			}

			formatter.EndList("FaceAssociations");
		}

		/// <summary>
		/// A face association resolves to a single occurrence through its breadcrumb when the
		/// breadcrumb is non-empty and found. Otherwise it expands to every occurrence of the
		/// parent part, so face 7 on a part used by occurrences 10 and 11 yields entries (7, 10)
		/// and (7, 11). If neither path resolves, the face is dropped.
		/// </summary>
		private void FormatGdtFaceAssociations(IGenericFormatter formatter, ICadGdtAnnotation gdt)
		{
			var faceAssociationDataList = new List<FaceAssociationData>();
			foreach (var faceAssociation in gdt.GdtAssociations.Where(a => a.EntityType == EntityType.Face))
			{
				List<int> occurrenceIds = new List<int>();
				if (faceAssociation.OccurrenceBreadcrumb != null &&
					faceAssociation.OccurrenceBreadcrumb.Count() > 0 &&
					product.OccurrenceByBreadcrumb(faceAssociation.OccurrenceBreadcrumb) != null)
				{
					occurrenceIds.Add(product.OccurrenceByBreadcrumb(faceAssociation.OccurrenceBreadcrumb).Id);
				}
				else if (product.PartById(faceAssociation.ParentId) != null)
				{
					occurrenceIds.AddRange(product.PartById(faceAssociation.ParentId)
						.Occurrences.Select(occurrence => occurrence.Id));
				}

				faceAssociationDataList.AddRange(occurrenceIds.Select(occurrenceId =>
					new FaceAssociationData(faceAssociation.EntityId, occurrenceId)));
			}

			FormatFaceAssociations(formatter, faceAssociationDataList);
		}

		/// <summary>
		/// Pairs a face id with the part occurrence it is written against.
		/// </summary>
		private class FaceAssociationData
		{
			public FaceAssociationData(int faceId, int partOccurrenceId)
			{
				FaceId = faceId;
				PartOccurrenceId = partOccurrenceId;
			}

			public int FaceId { get; }

			public int PartOccurrenceId { get; }
		}

		private static void FormatFaceAssociations(IGenericFormatter formatter,
			List<FaceAssociationData> faceAssociationDataList)
		{
			formatter.StartList("FaceAssociations");
			foreach (var faceAssociationData in faceAssociationDataList)
			{
				formatter.StartObject("assoc");
				formatter.AddObjectProperty(
					"faceId",
					faceAssociationData.FaceId,
					faceAssociationData.FaceId.ToString(CultureInfo.InvariantCulture));
				formatter.AddObjectProperty(
					"partOccurrenceId",
					faceAssociationData.PartOccurrenceId,
					faceAssociationData.PartOccurrenceId.ToString(CultureInfo.InvariantCulture));
				formatter.EndObject("assoc");
			}

			formatter.EndList("FaceAssociations");
		}

		/// <summary>
		/// Uses the same resolution as face associations, applied to edge curve associations and
		/// written as edgeId entries.
		/// </summary>
		private void FormatGdtEdgeCurveAssociations(IGenericFormatter formatter, ICadGdtAnnotation gdt)
		{
			var edgeCurveAssociationDataList = new List<EdgeCurveAssociationData>();
			foreach (var edgeCurveAssociation in gdt.GdtAssociations.Where(a => a.EntityType == EntityType.EdgeCurve))
			{
				var occurrenceIds = new List<int>();
				if (edgeCurveAssociation.OccurrenceBreadcrumb != null &&
					edgeCurveAssociation.OccurrenceBreadcrumb.Count() > 0 &&
					product.OccurrenceByBreadcrumb(edgeCurveAssociation.OccurrenceBreadcrumb) != null)
				{
					occurrenceIds.Add(product.OccurrenceByBreadcrumb(edgeCurveAssociation.OccurrenceBreadcrumb).Id);
				}
				else if (product.PartById(edgeCurveAssociation.ParentId) != null)
				{
					occurrenceIds.AddRange(
						product.PartById(edgeCurveAssociation.ParentId)
							.Occurrences.Select(occurrence => occurrence.Id));
				}

				edgeCurveAssociationDataList.AddRange(occurrenceIds.Select(occurrenceId =>
					new EdgeCurveAssociationData(edgeCurveAssociation.EntityId, occurrenceId)));
			}

			FormatEdgeCurveAssociations(formatter, edgeCurveAssociationDataList);
		}

		private class EdgeCurveAssociationData
		{
			public EdgeCurveAssociationData(int edgeCurveId, int partOccurrenceId)
			{
				EdgeCurveId = edgeCurveId;
				PartOccurrenceId = partOccurrenceId;
			}

			public int EdgeCurveId { get; }

			public int PartOccurrenceId { get; }
		}

		private static void FormatEdgeCurveAssociations(
			IGenericFormatter formatter,
			List<EdgeCurveAssociationData> edgeCurveAssociationDataList)
		{
			formatter.StartList("EdgeCurveAssociations");
			foreach (var edgeCurveAssociationData in edgeCurveAssociationDataList)
			{
				formatter.StartObject("assoc");
				formatter.AddObjectProperty(
					"edgeId",
					edgeCurveAssociationData.EdgeCurveId,
					edgeCurveAssociationData.EdgeCurveId.ToString(CultureInfo.InvariantCulture));
				formatter.AddObjectProperty(
					"partOccurrenceId",
					edgeCurveAssociationData.PartOccurrenceId,
					edgeCurveAssociationData.PartOccurrenceId.ToString(CultureInfo.InvariantCulture));
				formatter.EndObject("assoc");
			}

			formatter.EndList("EdgeCurveAssociations");
		}

		/// <summary>
		/// Collects occurrence ids in three ways. Occurrence and instance associations resolve to
		/// their entities, and assembly and part associations expand to all their occurrences. GDT
		/// and supplemental associations expand to their child occurrences, or are written as the
		/// entity itself when it has none.
		/// </summary>
		private void FormatGdtOccurrenceAssociations(IGenericFormatter formatter, ICadGdtAnnotation gdtAnnotation)
		{
			var instanceOccurrenceGroup = gdtAnnotation.GdtAssociations.Where(a =>
				a.EntityType == EntityType.Occurrence || a.EntityType == EntityType.Instance);
			var componentOccurrenceGroup = gdtAnnotation.GdtAssociations.Where(a =>
				a.EntityType == EntityType.Assembly || a.EntityType == EntityType.Part);


			// Union also removes duplicates, so when both paths return the same object it is
			// listed once.
			IEnumerable<ICadEntity> instanceOccurrences = instanceOccurrenceGroup
				.Select(associationId => product.FindEntityByCoreEntityId(associationId)).Where(occ => occ != null)
				.Union(componentOccurrenceGroup.SelectMany(entity => product.GetOccurrencesForEntity(entity.EntityId)));

			var occurrencesMap = gdtAnnotation.GdtAssociations
				.Where(a => a.EntityType == EntityType.GdtAnnotation || a.EntityType == EntityType.SupplementalGeometry)
				.Select(associationId => product.FindEntityByCoreEntityId(associationId)).Where(occ => occ != null);

			formatter.StartList("OccurrenceAssociations");
			foreach (var entity in instanceOccurrences)
			{
				formatter.StartObject("assoc");
				formatter.AddObjectProperty(
					"occId", entity.Id, entity.Id.ToString(CultureInfo.InvariantCulture));
				formatter.EndObject("assoc");
			}

			foreach (var entity in occurrencesMap)
			{
				var occurrences = product.GetChildOccurrencesForEntity(entity.Id).ToArray();
				if (occurrences.Length > 0)
				{
					foreach (var occurrence in occurrences)
					{
						formatter.StartObject("assoc");
						formatter.AddObjectProperty(
							"occId", occurrence.Id, occurrence.Id.ToString(CultureInfo.InvariantCulture));
						formatter.EndObject("assoc");
					}
				}
				else
				{
					formatter.StartObject("assoc");
					formatter.AddObjectProperty(
						"occId", entity.Id, entity.Id.ToString(CultureInfo.InvariantCulture));
					formatter.EndObject("assoc");
				}
			}

			formatter.EndList("OccurrenceAssociations");
		}

		/// <summary>
		/// Writes the ids as a bare list under the given name.
		/// </summary>
		private static void FormatOccurrenceAssociations(
			string listName, IGenericFormatter formatter, IEnumerable<ICadOccurrence> occurrences)
		{
			formatter.StartList(listName);
			foreach (var occurrence in occurrences)
			{
				formatter.AddBareListItem(occurrence.Id, occurrence.Id.ToString(CultureInfo.InvariantCulture));
			}

			formatter.EndList(listName);
		}

		/// <summary>
		/// Initial capacity for alternateAttributeNames and the per-type name dictionaries; it does
		/// not limit how many attributes are exported.
		/// </summary>
		private const int ExpectedNumberOfAttributes = 100;

		private readonly bool exportAssociations;

		/// <summary>
		/// Null means every attribute name is allowed; otherwise the dictionary is keyed and valued
		/// by display name for ContainsKey lookups.
		/// </summary>
		private readonly Dictionary<string, string> allowedAttributeNames;

		/// <summary>
		/// RaceTrak writes an Attributes object with one property per attribute name. Other
		/// versions write a list of Attribute objects carrying the name, a T or F system flag and,
		/// for Original, the data type name. DataTable, XmlDocument and SimpleTree values get
		/// structured output, and other values are written with their text form.
		/// </summary>
		private void AddEntityAttributes(IGenericFormatter formatter, IDynamicObject entity)
		{
			if (version == PublishedDataOutputVersion.RaceTrak)
			{
				formatter.StartObject("Attributes");
			}
			else
			{
				formatter.StartList("Attributes");
			}

			// PrepareForWrite builds attributesToExport for StandardDynamicObjectTypes.AllTypes
			// plus the body type, so an entity whose type is outside that set makes the indexer
			// throw.
			foreach (var attributeType in attributesToExport[entity.ObjectType.Id])
			{
				var attributeId = attributeType.Id;
				// Besides deleted attributes, this skips the type and deletion flags,
				// imported-view visibility, polygon count, color on GDTs only, and the document
				// and page attributes. The callers write typeOfEntity as its own property.
				if ((!entity.IsAttributeDeleted(attributeId))
				    && attributeId != StandardAttributeIds.TypeOfEntity
				    && attributeId != StandardAttributeIds.IsDeleted
				    && attributeId != StandardAttributeIds.IsShownInAnImportedView
				    && attributeId != StandardAttributeIds.VisibleInImportedViews
				    && attributeId != StandardAttributeIds.PolygonCount
				    && !(attributeId == StandardAttributeIds.Color
				         && entity.ObjectType.Id == StandardDynamicObjectTypes.GdtType.Id)
				    && attributeId != StandardAttributeIds.DocumentName
				    && attributeId != StandardAttributeIds.DocumentPageDocumentName
				    && attributeId != StandardAttributeIds.DocumentPageNumber
				    && attributeId != StandardAttributeIds.DocumentPageImage
				    && attributeId != StandardAttributeIds.DocumentPageCount
				   )
				{
					var obj = entity.GetAttributeValue(attributeId);
					// Null values are skipped, so an attribute can exist on the type but be absent
					// from the output.
					if (obj != null)
					{
						// alternateAttributeNames holds the unique names set in PrepareForWrite;
						// the display name is the fallback for attributes that were not renamed.
						var name = alternateAttributeNames.AtOrFallback(attributeId, attributeType.DisplayName);
						if (version == PublishedDataOutputVersion.RaceTrak)
						{
							if (attributeType.DataType == typeof(DataTable))
							{
								FormatDataTable(formatter, name, (DataTable?)obj);
							}
							else if (attributeType.DataType == typeof(XmlDocument))
							{
								FormatXmlDocument(formatter, name, (XmlDocument?)obj);
							}
							else if (attributeType.DataType == typeof(SimpleTree))
							{
								FormatSimpleTree(formatter, name, (SimpleTree?)obj);
							}
							else
							{
								formatter.AddObjectProperty(
									name, obj, entity.GetAttributeValueAsText(attributeId));
							}
						}
						else
						{
							// Version 2 (and Original?)
							formatter.StartObject("Attribute");
							formatter.AddObjectProperty("name", name, name);
							formatter.AddObjectProperty(
								"sys", attributeType.IsSystemAttribute, attributeType.IsSystemAttribute ? "T" : "F");

							if (version == PublishedDataOutputVersion.Original)
							{
								formatter.AddObjectProperty("dt", attributeType.DataType.Name, attributeType.DataType.Name);
							}

							if (attributeType.DataType == typeof(DataTable))
							{
								FormatDataTable(formatter, name, (DataTable?)obj);
							}
							else if (attributeType.DataType == typeof(XmlDocument))
							{
								FormatXmlDocument(formatter, name, (XmlDocument?)obj);
							}
							else if (attributeType.DataType == typeof(SimpleTree))
							{
								FormatSimpleTree(formatter, name, (SimpleTree?)obj);
							}
							else
							{
								formatter.AddObjectValue(obj, entity.GetAttributeValueAsText(attributeId));
							}

							formatter.EndObject("Attribute");
						}
					}
				}
			}

			if (version == PublishedDataOutputVersion.RaceTrak)
			{
				formatter.EndObject("Attributes");
			}
			else
			{
				formatter.EndList("Attributes");
			}
		}

		private void FormatSimpleTree(IGenericFormatter formatter, string displayName, SimpleTree? tree)
		{
			// RaceTrak names the tree object after the attribute; other versions use the
			// formatter's XmlValuePropertyName. Each node is written with Name and Value and, when
			// it has children, a Nodes list or Nodes object depending on list support.
			var outputPropertyName = version == PublishedDataOutputVersion.RaceTrak
				? displayName
				: formatter.XmlValuePropertyName;

			formatter.StartObject(outputPropertyName);

			if (tree.Root != null)
			{
				FormatTreeNode(formatter, tree.Root);
			}

			formatter.EndObject(outputPropertyName);
		}

		private void FormatTreeNode(IGenericFormatter formatter, SimpleTreeNode node)
		{
			formatter.StartObject("TreeNode");

			formatter.AddObjectProperty("Name", node.Name, node.Name.ToString());
			formatter.AddObjectProperty("Value", node.Value, node.Value.ToString());

			if (node.Nodes.Any())
			{
				if (formatter.SupportsLists)
				{
					formatter.StartList("Nodes");
				}
				else
				{
					formatter.StartObject("Nodes");
				}

				foreach (SimpleTreeNode subNode in node.Nodes)
				{
					FormatTreeNode(formatter, subNode);
				}

				if (formatter.SupportsLists)
				{
					formatter.EndList("Nodes");
				}
				else
				{
					formatter.EndObject("Nodes");
				}
			}

			formatter.EndObject("TreeNode");
		}

		private void FormatXmlDocument(IGenericFormatter formatter, string displayName, XmlDocument? xmlDocument)
		{
			// Follows the same naming rule as FormatSimpleTree. The document node is written as
			// xmlDocument, and a null document leaves an empty object.
			var outputPropertyName = version == PublishedDataOutputVersion.RaceTrak
				? displayName
				: formatter.XmlValuePropertyName;

			formatter.StartObject(outputPropertyName);

			if (xmlDocument != null)
			{
				FormatXmlNodes(formatter, xmlDocument, true);
			}

			formatter.EndObject(outputPropertyName);
		}

		// Writes the supplied XML Node, and then recursively writes any children.
		private void FormatXmlNodes(IGenericFormatter formatter, XmlNode xmlNode, bool isRoot)
		{
			// Writes the node as an object with the name
			var nodeName = isRoot ? "xmlDocument" : xmlNode.Name;
			formatter.StartObject(nodeName);

			// Writes any attributes as properties on the node

			if (xmlNode.Attributes != null)
			{
				foreach (XmlAttribute attribute in xmlNode.Attributes)
				{
					formatter.AddObjectProperty(attribute.Name, attribute.Value, attribute.Value);
				}
			}

			// Writes the text value of the node.
			if (!string.IsNullOrEmpty(xmlNode.Value))
			{
				formatter.AddObjectValue(xmlNode.Value, xmlNode.Value);
			}

			// Writes the text value of any child nodes that have only a text value as properties.
			// All other child nodes are processed recursively and then grouped by their node type.
			var groupedNodes = new ListMap<string, XmlNode>(xmlNode.ChildNodes.Count);
			// A child element that holds exactly one text node is flattened to a property, so
			// <Width>12</Width> becomes Width with the value 12. With list support, the other
			// children are grouped by name and written after the loop. Without list support, they
			// are written recursively right away, in document order.
			foreach (XmlNode child in xmlNode.ChildNodes)
			{
				if (child.ChildNodes.Count == 1 && child.ChildNodes[0].NodeType == XmlNodeType.Text)
				{
					var text = child.ChildNodes[0].Value;
					formatter.AddObjectProperty(child.Name, text, text);
				}
				else if (formatter.SupportsLists)
				{
					groupedNodes.Add(child.Name, child);
				}
				else
				{
					FormatXmlNodes(formatter, child, false);
				}
			}
			
			// After we process the nodes, we'll write out the node groups. If there is only one node in a node
			// group, we'll still write it out as a simple object.  If there are multiple nodes in a node group, 
			// we'll write those with the XMLList name.
			foreach (var groupedNodeKvp in groupedNodes)
			{
				var group = groupedNodeKvp.Value;
				// A group is wrapped in a list named after the element plus s when it has several
				// members, or when its single member carries a selmevexCoreList attribute. For
				// example, two Item elements become an Items list, while one plain Item stays a
				// bare object.
				var stillNeedsListWrapped = group.Count > 1
				                            || (group.Count == 1
				                                && group[0].Attributes?["selmevexCoreList"] != null);

				if (stillNeedsListWrapped)
				{
					formatter.StartList(groupedNodeKvp.Key + "s");
				}

				foreach (XmlNode child in group)
				{
					FormatXmlNodes(formatter, child, false);
				}

				if (stillNeedsListWrapped)
				{
					formatter.EndList(groupedNodeKvp.Key + "s");
				}
			}

			// Close the node object
			formatter.EndObject(nodeName);
		}

		private void FormatDataTable(IGenericFormatter formatter, string displayName, DataTable? dataTable)
		{
			// RaceTrak names the table object after the attribute; other versions use the
			// formatter's TableValuePropertyName. A null table leaves an empty object.
			var outputPropertyName = version == PublishedDataOutputVersion.RaceTrak
				? displayName
				: formatter.TableValuePropertyName;

			formatter.StartObject(outputPropertyName);

			if (dataTable != null)
			{
				FormatTableHeader(formatter, dataTable);

				if (formatter.SupportsLists)
				{
					formatter.StartList("rows");
				}

				foreach (DataRow dr in dataTable.Rows)
				{
					FormatTableRow(formatter, dataTable, dr, null, null);
				}

				if (formatter.SupportsLists)
				{
					formatter.EndList("rows");
				}
			}

			formatter.EndObject(outputPropertyName);
		}

		private static void FormatTableHeader(IGenericFormatter formatter, DataTable? dataTable)
		{
			// The header list is written even for a null table, just with no columns. Each column
			// gives its name and its .NET type name.
			formatter.StartList(formatter.TableHeaderName);
			if (dataTable != null)
			{
				foreach (DataColumn c in dataTable.Columns)
				{
					formatter.StartObject("td");
					formatter.AddObjectProperty("name", c.ColumnName, c.ColumnName);
					formatter.AddObjectProperty("dataType", c.DataType.Name, c.DataType.Name);
					formatter.EndObject("td");
				}
			}

			formatter.EndList(formatter.TableHeaderName);
		}

		/// <summary>
		/// Writes one tr object: optional extra properties first, then the animation indices when
		/// the formatter supports lists, then one cell per column. With IncludeExtraInformation,
		/// each cell is a td holding the column name and value; otherwise cells are bare values in
		/// column order.
		/// </summary>
		private void FormatTableRow(
			IGenericFormatter formatter,
			DataTable? table,
			DataRow? row,
			IEnumerable<KeyValuePair<string, object>>? optionalAttributes,
			IEnumerable<int>? optionalAnimationIndexes)
		{
			formatter.StartObject("tr");

			if (optionalAttributes != null)
			{
				foreach (var attribute in optionalAttributes)
				{
					formatter.AddObjectProperty(attribute.Key, attribute.Value, attribute.Value.ToString());
				}
			}

			if (optionalAnimationIndexes != null && formatter.SupportsLists)
			{
				formatter.StartList("animations");
				foreach (var i in optionalAnimationIndexes)
				{
					formatter.AddBareListItem(i, i.ToString(CultureInfo.InvariantCulture));
				}

				formatter.EndList("animations");
			}

			if (table != null)
			{
				if (formatter.SupportsLists)
				{
					formatter.StartList("cells");
				}

				foreach (DataColumn c in table.Columns)
				{
					if (formatter.IncludeExtraInformation)
					{
						formatter.StartObject("td");
						formatter.AddObjectProperty("name", c.ColumnName, c.ColumnName);
						formatter.AddObjectValue(row[c], row[c].ToString());
						formatter.EndObject("td");
					}
					else
					{
						formatter.AddBareListItem(row[c], row[c].ToString());
					}
				}

				if (formatter.SupportsLists)
				{
					formatter.EndList("cells");
				}
			}

			formatter.EndObject("tr");
		}

		/// <summary>
		/// Id of the attribute that holds the work instruction table, as returned by
		/// GetWorkInstructionTable in PrepareForWrite. That attribute is exported only for
		/// Original, because other versions write the table in WorkInstructions.
		/// </summary>
		private DynamicAttributeId workInstructionTableId;

		/// <summary>
		/// Per object type, the attribute types AddEntityAttributes writes, in the type's order,
		/// after the filters in PrepareForWrite.
		/// </summary>
		private
			Dictionary<DynamicObjectTypeId, IDynamicAttributeType[]>
			attributesToExport;

		/// <summary>
		/// Resets the per-write state and builds the export attribute list for every standard
		/// object type and for the body type. It then gives unique names to attributes whose
		/// display name is empty, repeated within the type, or equal to Name or Use Count, which
		/// are already written as separate properties.
		/// </summary>
		private void PrepareForWrite(
			PublishedDataOutputVersion outputVersion, out DataTable workInstructionTable,
			out string tableName)
		{
			version = outputVersion;
			existingViewNames = new Dictionary<string, bool>();

			string sourceLocation;
			workInstructionTable =
				product.ProcessPlanning.GetWorkInstructionTable(
					product, out workInstructionTableId, out tableName, out sourceLocation);

			sharedColors = new List<Color4f>();
			attributesToExport =
				new Dictionary<DynamicObjectTypeId, IDynamicAttributeType[]>(
					StandardDynamicObjectTypes.AllTypes.Count());
			foreach (var objectType in
			         StandardDynamicObjectTypes.AllTypes.Concat([StandardDynamicObjectTypes.BodyType]))
			{
				// Name-like, use count and view name attributes are excluded because dedicated
				// properties carry them. The work instruction table attribute is excluded except
				// for Original. When an allowed name list was given, only its display names pass.
				attributesToExport[objectType.Id] = objectType.Attributes
					.Select(attributeType => new { attributeType, attributeId = attributeType.Id })
					.Where(a => a.attributeId != StandardAttributeIds.PublishedName
					            && a.attributeId != StandardAttributeIds.SupplementalName
					            && a.attributeId != StandardAttributeIds.OccurrenceName
					            && a.attributeId != StandardAttributeIds.UseCount
					            && a.attributeId != StandardAttributeIds.ViewName
					            && ((a.attributeId != workInstructionTableId) || (version == PublishedDataOutputVersion.Original))
					            && ((allowedAttributeNames == null) || allowedAttributeNames.ContainsKey(a.attributeType.DisplayName)))
					.Select(a => a.attributeType)
					.ToArray();

				// name any attributes of the same name on a single type uniquely
				var existingAlternateNamesForCurrentObjectType =
					new Dictionary<string, bool>(ExpectedNumberOfAttributes);
				var nameToAttributeMap = new ListMap<string, IDynamicAttributeType>(attributesToExport[objectType.Id].Length);
				foreach (var attributeType in attributesToExport[objectType.Id])
				{
					var displayName = attributeType.DisplayName;

					// handle attributes with no name
					if (string.IsNullOrEmpty(displayName))
					{
						// An empty display name becomes <EMPTY> followed by the data connector
						// name in parentheses, made unique within this object type and recorded as
						// that attribute's output name.
						displayName = GenerateUniqueAttributeName(
							attributeType, "<EMPTY>", existingAlternateNamesForCurrentObjectType, nameToAttributeMap);
						existingAlternateNamesForCurrentObjectType[displayName] = true;
						alternateAttributeNames[attributeType.Id] = displayName;
					}

					nameToAttributeMap.Add(displayName, attributeType);
				}

				// Cycle through the names that are using and generate unique names where
				// there are more than one attribute with the same name.
				foreach (var kvp in nameToAttributeMap)
				{
					var name = kvp.Key;
					// Names that occur more than once on the type, or equal Name or Use Count, are
					// replaced for every attribute that uses them. For example, two Weight
					// attributes with connectors A and B become Weight (A) and Weight (B).
					if (name == "Name" || name == "Use Count" || kvp.Value.Count != 1)
					{
						// handle multiple attributes with the same name, and attributes
						// named like the separately written name and use count values
						foreach (var attributeType in kvp.Value)
						{
							var uniqueName = GenerateUniqueAttributeName(
								attributeType, name, existingAlternateNamesForCurrentObjectType, nameToAttributeMap);
							existingAlternateNamesForCurrentObjectType[uniqueName] = true;
							alternateAttributeNames[attributeType.Id] = uniqueName;
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds displayName followed by the connector name in parentheses. While that clashes
		/// with a name already assigned for this type or a display name in the map, it appends a
		/// counter. The counter accumulates, so the next tries after Weight (A) are Weight (A)1 and
		/// then Weight (A)12.
		/// </summary>
		private string GenerateUniqueAttributeName(
			IDynamicAttributeType attributeType,
			string displayName,
			Dictionary<string, bool> alternateNamesForCurrentObjectType,
			ListMap<string, IDynamicAttributeType> nameToAttributeMap)
		{
			Debug.Assert(alternateNamesForCurrentObjectType.Count == nameToAttributeMap.Count);
			var uniqueName = string.Format(
				CultureInfo.InvariantCulture, "{0} ({1})", displayName, attributeType.DataConnector.DisplayName);
			var i = 1;
			while (alternateNamesForCurrentObjectType.ContainsKey(uniqueName) || nameToAttributeMap.ContainsKey(uniqueName))
			{
				uniqueName = uniqueName + i.ToString(CultureInfo.InvariantCulture);
				++i;
			}

			Debug.Assert(!alternateNamesForCurrentObjectType.ContainsKey(uniqueName) && !nameToAttributeMap.ContainsKey(uniqueName));
			return uniqueName;
		}
	}
}
