using System;
using System.Collections.Generic;
using System.Linq;
using NRosa.Core;
using NRosa.Core.Model;
using NRosa.Core.Model.Data;
using NRosa.Core.Model.Instance;
using NRosa.Form.Api;
using NRosa.Model.Xform;

namespace ODKCollect.Logic
{
	/// <summary>
	/// FormController is the primary owner of the XForm data model, and is responsible for
	/// all movement througout the model (and the changes in state that involves).
	///
	/// It also abstracts out the individual platform's controllers and provides them will the
	/// interface necessary to interact with the data model. The platform's view should only ever
	/// talk to the form controller.
	/// </summary>
	public class FormController
	{
		private FormEntryController _FormEntryController;

		/// <summary>
		/// Values for the stepOverGroup argument of StepToNextEvent.
		/// </summary>
		public const bool STEP_OVER_GROUP = true;
		public const bool STEP_INTO_GROUP = false;
        private static readonly string INSTANCE_ID = "instanceID";

        public FormController(FormEntryController fec)
		{
			_FormEntryController = fec;
		}

		public virtual int Event
		{
			get { return _FormEntryController.Model.Event; }
		}

		public virtual int GetEvent(FormIndex index)
		{
			return _FormEntryController.Model.GetEvent(index);
		}

		public virtual bool IsIndexReadonly(FormIndex index)
		{
			return _FormEntryController.Model.IsIndexReadonly(index);
		}

		public bool IsIndexRelevant(FormIndex index)
		{
			return _FormEntryController.Model.IsIndexRelevant(index);
		}

		public virtual FormIndex FormIndex
		{
			get { return _FormEntryController.Model.CurrentIndex; }
		}

		public virtual string[] Languages
		{
			get { return _FormEntryController.Model.Languages; }
		}

		public virtual string FormTitle
		{
			get { return _FormEntryController.Model.FormTitle; }
		}

		public virtual string Language
		{
			get { return _FormEntryController.Model.Language; }
			set { _FormEntryController.Model.Language = value; }
		}

		public virtual FormEntryCaption[] CaptionHierarchy
		{
			get { return _FormEntryController.Model.CaptionHierarchy; }
		}

		public virtual FormEntryCaption GetCaptionPrompt(FormIndex index)
		{
			return _FormEntryController.Model.GetCaptionPrompt(index);
		}

		public virtual FormEntryCaption CaptionPrompt
		{
			get { return _FormEntryController.Model.CaptionPrompt; }
		}

		public virtual bool PostProcessInstance()
		{
			return _FormEntryController.Model.Form.PostProcessInstance();
		}

		public virtual FormInstance Instance
		{
			get { return _FormEntryController.Model.Form.Instance; }
		}

		/// <summary>
		/// True only when the element at index is a GroupDef marked as a page. Questions and
		/// repeats give false.
		/// </summary>
		private bool GroupIsFieldList(FormIndex index)
		{
			//get the model, look for the xpath in the bindings
			GroupDef group = _FormEntryController.Model.Form.GetChild(index) as GroupDef;
			if (group != null)
			{
				return group.IsPage;
			}
			return false;
		}

		public virtual bool GetIndexIsInFieldList(FormIndex index)
		{
			int currentEvent = _FormEntryController.Model.GetEvent(index);
			if (currentEvent == FormEntryController.EVENT_QUESTION)
			{
				// For a question, the second-to-last caption is the group that directly encloses it.
				FormEntryCaption[] hierarchy = _FormEntryController.Model.GetCaptionHierarchy(index);
				if (hierarchy.Length < 2)
				{
					return false; // can't have a field-list without at least two levels
				}

				// The index of the nearest group containing this question
				FormEntryCaption group = hierarchy[hierarchy.Length - 2];

				// Yes if that group is a field-list
				return GroupIsFieldList(group.FormIndex);
			}
			else if (currentEvent == FormEntryController.EVENT_GROUP)
			{
				return GroupIsFieldList(index);
			}
			return false;
		}

		public virtual bool IndexIsInFieldList
		{
			get { return GetIndexIsInFieldList(_FormEntryController.Model.CurrentIndex); }
		}

		/// <summary>
		/// Attempts to save an answer to the specified index, can do it now!
		/// </summary>
		/// <param name="data"></param>
		/// <param name="forceSet"></param>
		/// <returns></returns>
		public virtual AnswerValidationResult AnswerQuestion(IAnswerData data, bool forceSet = false)
		{
			return _FormEntryController.AnswerQuestion(data, forceSet);
		}

		/// <summary>
		/// Attempts to save an answer at the specified index, can do it now!
		/// </summary>
		/// <param name="index"></param>
		/// <param name="data"></param>
		/// <param name="forceSet"></param>
		/// <returns></returns>
		public virtual AnswerValidationResult AnswerQuestion(FormIndex index, IAnswerData data, bool forceSet = false)
		{
			return _FormEntryController.AnswerQuestion(index, data, forceSet);
		}

		public AnswerValidationResult
		ValidateAnswer(
            FormIndex index,
            IAnswerData data
        ) {
			return _FormEntryController.ValidateAnswer(index, data);
		}

		/// <summary>
		/// Attempts to save an answer at the specified index, returns immediately if there are validation problems
		/// </summary>
		/// <param name="index"></param>
		/// <param name="data"></param>
		/// <param name="forceSet"></param>
		/// <returns></returns>
		public virtual bool SaveAnswer(FormIndex index, IAnswerData data, bool forceSet = false)
		{
            return _FormEntryController.SaveAnswer(index, data, forceSet);
		}

		/// <summary>
		/// Attempts to save answer at the current FormIndex into the datamodel.
		/// </summary>
		/// <param name="data"></param>
		/// <param name="forceSet"></param>
		/// <returns></returns>
		public virtual bool SaveAnswer(IAnswerData data, bool forceSet = false)
		{
			return _FormEntryController.SaveAnswer(data, forceSet);
		}

		/// <summary>
		/// Move to the next relevant event. All events (SUBMISSION, QUESTION, GROUP, REPEAT)
		/// are stops. This is a smart function, it will handle all the processing for stepping
		/// into Groups/Repeats, etc...
		/// </summary>
		/// <param name="stepOverGroup"></param>
		/// <returns></returns>
		public virtual int StepToNextEvent(bool stepOverGroup)
		{
			// Skips the children only for a field-list group when the caller asks for it. Every
			// other case is a single step.
			if (_FormEntryController.Model.Event == FormEntryController.EVENT_GROUP && IndexIsInFieldList && stepOverGroup)
			{
				return StepOverGroup();
			}
			return _FormEntryController.StepToNextEvent();
		}

		/// <summary>
		/// Causes state to step over group level of the formIndex, and repeats until it finds a question,
		/// end of form or a new repeat event.
		/// </summary>
		/// <returns></returns>
		public int StepOverGroup()
		{
			// you are here because the previous screen was a field list.

			List<FormIndex> indicies = new List<FormIndex>();
			// The current element must be a GroupDef with at least one descendant. With none, the
			// list stays empty and the indexer below throws.
			FormIndex startingIndex = _FormEntryController.Model.CurrentIndex;

			// Remove all of the group indexes from the list of indexes to visit
			GroupDef currentGroup = (GroupDef) _FormEntryController.Model.Form.GetChild(startingIndex);

			// get first event in child node
			FormIndex childIndex = _FormEntryController.Model.IncrementIndex(_FormEntryController.Model.CurrentIndex, true);
			// Steps into the first child, then over siblings, until the depth climbs back to the
			// group's level. This gathers every descendant.
			while (childIndex.GetDepth() > startingIndex.GetDepth())
			{
				// add indexes as we go...
				indicies.Add(childIndex);

				// and keep stepping them into the index
				childIndex = _FormEntryController.Model.IncrementIndex(childIndex, false);
			}
			_FormEntryController.JumpToIndex(indicies[indicies.Count - 1]); // step to the last one

			// After jumping to the last descendant, one ordinary step lands on the first event
			// after the group. STEP_INTO_GROUP stops the recursion here.
			return StepToNextEvent(FormController.STEP_INTO_GROUP); // get the next event we should be at.
		}

		/// <summary>
		/// Move to the previous relevant event. All events (SUBMISSION, QUESTION, GROUP, REPEAT)
		/// are stops. This method should totally take care of all processing for Groups, Repeats, etc.
		/// </summary>
		/// <returns></returns>
		public virtual int StepToPreviousEvent()
		{
			_FormEntryController.StepToPreviousEvent();
			// Landing on a question inside a field list jumps back to its enclosing group so the
			// whole page shows again. IndexIsInFieldList being true guarantees at least two
			// captions.
			if (IndexIsInFieldList && _FormEntryController.Model.Event == FormEntryController.EVENT_QUESTION)
			{
				FormEntryCaption[] hierarchy = _FormEntryController.Model.CaptionHierarchy;
				FormEntryCaption group = hierarchy[hierarchy.Length - 2];
				return _FormEntryController.JumpToIndex(group.FormIndex);
			}
			return _FormEntryController.Model.Event;
		}

		/// <summary>
		/// Jump to the provided index without seeing if there are triggerables.
		/// </summary>
		/// <param name="index"></param>
		public virtual int JumpToIndex(FormIndex index)
		{
			return _FormEntryController.JumpToIndex(index);
		}

		/// <summary>
		/// Constructs a repeat at the specified index in its parent.
		/// </summary>
		/// <param name="questionIndex"></param>
		public virtual void NewRepeat(FormIndex questionIndex)
		{
			_FormEntryController.NewRepeat(questionIndex);
		}

		/// <summary>
		/// Constructs a repeat at the current repeat group.
		/// </summary>
		public virtual void NewRepeat()
		{
			_FormEntryController.NewRepeat();
		}

		public virtual void DeleteRepeat()
		{
			// DeleteRepeat returns the index to move to afterwards.
			FormIndex backIndex = _FormEntryController.DeleteRepeat();
			_FormEntryController.JumpToIndex(backIndex);
		}

		/// <summary>
		/// Returns the captions of the questions which follow the given index, stopping
		/// at either the end of the form or the next index which belongs to a different
		/// field list. Will return an empty array at the end of the form
		/// </summary>
		/// <returns></returns>
		public virtual FormEntryPrompt[] GetQuestionPrompts(FormIndex currentIndex = null)
		{
			List<FormIndex> indexes = new List<FormIndex>();
			if (currentIndex == null)
			{
				currentIndex = _FormEntryController.Model.CurrentIndex;
			}

			FormEntryPrompt[] questions = new FormEntryPrompt[1];

			// A non-group returns one prompt, read from the model's current position even when
			// currentIndex was given.
			var group = _FormEntryController.Model.Form.GetChild(currentIndex) as GroupDef;
			if (group != null)
			{
				// Find all of the indices that we want

				// First, look for any following questions
				FormIndex idx = _FormEntryController.Model.IncrementIndex(currentIndex, true);

				// Special case: we are at the first node of a field-list and the only
				// group above us is this @field-list
				if (
					group.Children.Count == 1 &&
					GetEvent(idx) == FormEntryController.EVENT_GROUP &&
					_FormEntryController.Model.Form.GetChild(idx) is GroupDef subGroup &&
					subGroup.IsPage
				) {
					group = subGroup;

					// In this case we want to ignore the @field-list wrapper. We do this
					// by skipping past it. This ends up making this code work like the
					// EVENT_QUESTION case (below)
					idx = _FormEntryController.Model.IncrementIndex(idx, true);
				}

				// Collects descendants at every depth, including nested group indexes.
				while (idx.GetDepth() > currentIndex.GetDepth())
				{
					indexes.Add(idx);
					idx = _FormEntryController.Model.IncrementIndex(idx, false);
				}

				// now iterate over the found indices
				List<FormEntryPrompt> allPrompts = new();
				// If no question is relevant the result is empty, so the page counts as empty. If
				// any question is relevant, all prompts are returned, including the irrelevant
				// ones.
				bool questionsAreRelevant = false;
				for (int i = 0; i < indexes.Count; i++)
				{
					FormIndex index = indexes[i];
					if (GetEvent(index) == FormEntryController.EVENT_QUESTION)
					{
						if (_FormEntryController.Model.IsIndexRelevant(index))
						{
							questionsAreRelevant = true;
						}

						allPrompts.Add(GetQuestionPrompt(index));
					}
					else if (
						_FormEntryController.Model.Form.GetChild(index) is GroupDef groupDef &&
						(groupDef.IsTableWidget || groupDef.IsGalleryWidget)
					) {
						// Table and gallery groups yield no prompt of their own. Their index is
						// attached to the preceding prompt of control type 11. The TableIndex null
						// check means the first such index wins.
						FormEntryPrompt lastPrompt = allPrompts.LastOrDefault();

						// If this refers to a table/gallery inside of a field-list, attach the
						// repeat index to that element
						if (
							lastPrompt != null && 
							lastPrompt.TableIndex == null &&
							lastPrompt.ControlType == 11 &&
							(lastPrompt.AppearanceHint == "table" || lastPrompt.AppearanceHint == "gallery")
						) {
							lastPrompt.TableIndex = index;
						}
					}
					else
					{
						// Any other element, such as a plain group or a repeat, stops building the
						// page.
						throw new Exception("Pages set to Display On One Screen can only contain standard fields.  Bad node is: " + index.GetReference().ToString(false));
					}
				}

				if (questionsAreRelevant)
				{
					questions = allPrompts.ToArray();
				}
				else
				{
					questions = new FormEntryPrompt[0];
				}
			}
			else
			{
				questions[0] = _FormEntryController.Model.QuestionPrompt;
			}
			return questions;
		}

		/// <summary>
		/// Returns data about a given index into the form.
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public virtual FormEntryPrompt GetQuestionPrompt(FormIndex index)
		{
			return _FormEntryController.Model.GetQuestionPrompt(index);
		}

		/// <summary>
		/// This method is for testing callouts and not intended for the view
		/// </summary>
		/// <returns></returns>
		public virtual FormEntryPrompt QuestionPrompt
		{
			get { return _FormEntryController.Model.QuestionPrompt; }
		}

		public virtual FormEntryCaption[] GetGroupsForCurrentIndex()
		{
			if (!(_FormEntryController.Model.Event == FormEntryController.EVENT_QUESTION || _FormEntryController.Model.Event == FormEntryController.EVENT_PROMPT_NEW_REPEAT || _FormEntryController.Model.Event == FormEntryController.EVENT_GROUP))
			{
				// 	We only display group text on questions or groups
				return new FormEntryCaption[0];
			}

			int count = 1; // for this event we need to ignore the last group in the
			// hierarchy because they don't have separate pages or we would
			// see them by now.
			if (_FormEntryController.Model.Event == FormEntryController.EVENT_PROMPT_NEW_REPEAT || _FormEntryController.Model.Event == FormEntryController.EVENT_GROUP)
			{
				count = 0;
			}

			FormEntryCaption[] full = _FormEntryController.Model.CaptionHierarchy;
			// Example: three captions at a question give two, and at a group or new-repeat prompt
			// they give all three.
			FormEntryCaption[] trimmed = new FormEntryCaption[full.Length - count];

			for (int i = 0; i < full.Length - count; i++)
			{
				trimmed[i] = full[i];
			}
			return trimmed;
		}

		public virtual bool CurrentPageIsRepeatableGroup
		{
			get
			{
				FormEntryCaption[] groups = _FormEntryController.Model.CaptionHierarchy;
				if (groups.Length == 0)
				{
					return false;
				}
				else
				{
					// Scans from the outermost caption. A repeat nested inside the current page's
					// caption is not counted, but that caption itself is.
					for (int i = 0; i < groups.Length; i++)
					{
						if (groups[i].HasRepeats)
						{
							return true;
						}
						if (CurrentPage != null && groups[i].FormElement.TextID == CurrentPage.TextID)
						{
							// ignore any repeats after our context group.
							break;
						}
					}
					return false; // no repeats
				}
			}
		}

		/// <summary>
		/// Returns the repetition count of the innermost repeat group, or -1 when there is none.
		/// </summary>
		public virtual int LastRepeatGroupRepeatCount
		{
			get
			{
				FormEntryCaption[] groups = _FormEntryController.Model.CaptionHierarchy;
				if (groups.Length != 0)
				{
					for (int i = groups.Length - 1; i > -1; i--)
					{
						if (groups[i].HasRepeats)
						{
							return groups[i].NumRepetitions;
						}
					}
				}
				return -1;
			}
		}

		public virtual FormEntryCaption LastRepeatGroup
		{
			get
			{
				FormEntryCaption[] groups = _FormEntryController.Model.CaptionHierarchy;
				if (groups.Length != 0)
				{
					for (int i = groups.Length - 1; i > -1; i--)
					{
						if (groups[i].HasRepeats)
						{
							return groups[i];
						}
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Innermost page group, while CurrentTopLevelPage is the outermost one. Both are null when
		/// no page encloses the position.
		/// </summary>
		public FormEntryCaption CurrentPage
		{
			get
			{
				FormEntryCaption[] groups = _FormEntryController.Model.CaptionHierarchy;
				if (groups.Length != 0)
				{
					for (int i = groups.Length - 1; i > -1; i--)
					{
						if (groups[i].IsPage)
						{
							return groups[i];
						}
					}
				}
				return null;
			}
		}

		public FormEntryCaption CurrentTopLevelPage
		{
			get
			{
				FormEntryCaption[] groups = _FormEntryController.Model.CaptionHierarchy;
				if (groups.Length != 0)
				{
					for (int i = 0; i < groups.Length; i++)
					{
						if (groups[i].IsPage)
						{
							return groups[i];
						}
					}
				}
				return null;
			}
		}

		public FormEntryCaption LastGroup
		{
			get
			{
				FormEntryCaption[] groups = _FormEntryController.Model.CaptionHierarchy;
				if (groups == null || groups.Length == 0)
				{
					return null;
				}
				return groups[groups.Length - 1];
			}
		}

		/// <summary>
		/// Returns -1 when there are no captions at all.
		/// </summary>
		public virtual int LastRepeatCount
		{
			get
			{
				if (LastGroup != null)
				{
					return LastGroup.Multiplicity;
				}
				return -1;
			}
		}

		public virtual string LastGroupText
		{
			get
			{
				if (LastGroup != null)
				{
					return LastGroup.LongText;
				}
				return null;
			}
		}

		public FormDef FormDef
		{
			get { return _FormEntryController.Model.Form; }
		}

		// This should not be here. FormDef should have all the form-specific information
		private XPathReference GetSubmissionDataReference()
		{
			SubmissionProfile profile = _FormEntryController.Model.Form.GetSubmissionProfile();
			if (profile == null || profile.GetRef() == null)
			{
				// With no submission profile or reference, the whole instance is submitted.
				return new XPathReference("/");
			}

			return profile.GetRef();
		}

		public virtual bool IsSubmissionEntireForm
		{
			get { return (GetSubmissionDataReference().TreeRef == null); }
		}

		public virtual String GetSubmissionXml(XFormSerializingVisitor visitor, bool forRememberedAnswersXml = false)
		{
			if (visitor == null)
			{
				visitor = new XFormSerializingVisitor();
			}
			return visitor.GetSubmissionXml(Instance, GetSubmissionDataReference(), forRememberedAnswersXml);
		}

		/// <summary>
		/// Pre-order search: a child is compared before its own subtree, and that subtree before
		/// later siblings. The first match wins, and parent itself is never compared.
		/// </summary>
		private TreeElement FindDepthFirst(TreeElement parent, string name)
		{
			int size = parent.GetNumChildren();
			for (int i = 0; i < size; ++i)
			{
				TreeElement child = parent.GetChildAt(i);
				if (name.Equals(child.Name))
				{
					return child;
				}

				if (child.GetNumChildren() != 0)
				{
					TreeElement search = FindDepthFirst(child, name);
					if (search != null)
					{
						return search;
					}
				}
			}
			return null;
		}

		public virtual InstanceMetadata GetSubmissionMetadata()
		{
			FormDef fd = _FormEntryController.Model.Form;

			TreeElement rootElement = fd.Instance.GetRoot();
			TreeElement schemaRoot;

			var subProfile = fd.GetSubmissionProfile();
			if (subProfile == null || subProfile.GetRef() == null)
			{
				schemaRoot = rootElement;
			}
			else
			{
				XPathReference workingReference = subProfile.GetRef();
				schemaRoot = fd.Instance.ResolveReference(workingReference.TreeRef);
				if (schemaRoot == null)
				{
					// A reference that does not resolve falls back to the whole instance.
					schemaRoot = rootElement;
				}
			}

			TreeElement meta = FindDepthFirst(schemaRoot, "meta");

			String instanceId = null;
			if (meta != null)
			{
				// Exactly one instanceID is needed. With none or several the id stays null. The
				// value is expected to be StringData.
				var multiplicity = meta.GetChildrenWithName(INSTANCE_ID);
				// this lets us skip the null check b/c GetChildrenWithName will never return
				// a null set
				if (multiplicity.Count == 1)
				{
					instanceId = (String)((StringData)multiplicity[0].GetValue())?.Value;
				}
			}

			return new InstanceMetadata(instanceId);
		}

		/// <summary>
		/// Struct class for holding the metadata for a form submission
		/// </summary>
		public sealed class InstanceMetadata
		{
			public readonly String instanceId;

			internal InstanceMetadata(String instanceId)
			{
				this.instanceId = instanceId;
			}
		}
	}
}
