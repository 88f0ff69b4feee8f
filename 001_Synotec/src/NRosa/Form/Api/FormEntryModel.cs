/*
 * Tracks a cursor over a FormDef's element tree and answers questions about the element at any
 * position. IncrementIndex and DecrementIndex turn a FormIndex into three parallel lists (child
 * positions, multiplicities and elements) through Form.CollapseIndex. A helper steps those lists
 * and Form.BuildIndex rebuilds an index, with end-of-form or beginning-of-form markers when the
 * lists empty out. GetEvent classifies a position by element type, repeat flag, repeat structure
 * and whether its instance node exists, and the read-only, relevance and compound checks build on
 * that number. SetQuestionIndex is the only way CurrentIndex moves after construction, and it
 * first lets CreateModelIfNecessary add count-driven repeat instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NRosa.Core.Model;
using NRosa.Core.Util;
using NRosa.Core.Model.Data;
using NRosa.Core.Model.Instance;
using Synotec.Common.Utils;

namespace NRosa.Form.Api
{
    public class FormEntryModel
    {
        /// <summary>
        /// When true, every index reports read-only and the flag is passed into each
        /// FormEntryPrompt this class creates.
        /// </summary>
        private bool isReadOnlyMode;

        public const int RepeatStructureLinear = 1;

        public const int RepeatStructureNonLinear = 2;

        /// <summary>
        /// Multiplicity written by the step helpers in non-linear mode for a repeat position that
        /// stands for the repeat as a whole rather than one instance; GetEvent maps it to 32.
        /// </summary>
        private const int IndefiniteMultiplicity = -10;

        public FormEntryModel(FormDef form, bool isReadOnlyMode)
            : this(form, RepeatStructureLinear, isReadOnlyMode)
        {

        }

        /// <summary>
        /// Always overwritten by the constructor, which either stores one of the two structure
        /// constants or throws first.
        /// </summary>
        int repeatStructure = -1;
        public FormEntryModel(FormDef form, int repeatStructure, bool isReadOnlyMode)
        {
            Form = form;
            this.isReadOnlyMode = isReadOnlyMode;

            // Any value other than 1 or 2 is rejected, so RepeatStructure can only ever report one
            // of the two constants.
            if (repeatStructure != RepeatStructureLinear && repeatStructure != RepeatStructureNonLinear)
            {
                throw new ArgumentException(repeatStructure + ": does not correspond to a valid repeat structure");
            }
            // Non linear repeat models are not supported with repeat guesses.
            if (repeatStructure == RepeatStructureNonLinear && ContainsRepeatGuesses(form))
            {
                // The downgrade happens without an error, so RepeatStructure may report linear
                // even when non-linear was requested.
                repeatStructure = RepeatStructureLinear;
            }
            this.repeatStructure = repeatStructure;
            // The cursor starts before the first element, so the first IncrementIndex call
            // descends into child 0 of the form.
            CurrentIndex = FormIndex.CreateBeginningOfFormIndex();
        }
        /// <summary>Returns the type of the element at the given FormIndex.</summary>
        /// <returns>any of the FormEntryController.EVENT_* constants</returns>
        public virtual int GetEvent(FormIndex index)
        {
            // The checks run in order and the first match wins, so the begin and end markers are
            // classified before any lookup in the form.
            if (index.IsBeginningOfFormIndex())
            {
                return 0;
            }
            if (index.IsEndOfFormIndex())
            {
                return 1;
            }
            GroupDef element = Form.GetChild(index) as GroupDef;
            if (element == null)
            {
                // Any child that is not a GroupDef, such as a QuestionDef, yields 4.
                return 4;
            }
            if (!element.GetRepeat())
            {
                return 8;
            }
            // Linear case: the position just past the last existing instance does not resolve,
            // e.g. with two instances, multiplicity 2 yields 2.
            if (repeatStructure == RepeatStructureLinear && Form.Instance.ResolveReference(Form.GetChildInstanceRef(index)) == null)
            {
                return 2;
            }
            // Non-linear case: the whole-repeat position set by the step helpers yields 32; a
            // concrete instance falls through to 16.
            if (repeatStructure == RepeatStructureNonLinear && index.GetXElementMultiplicity() == IndefiniteMultiplicity)
            {
                return 32;
            }
            return 16;
        }
        protected internal TreeElement GetTreeElement(FormIndex index)
        {
            return Form.Instance.ResolveReference(index.GetReference());
        }
        public int Event
        {
            get
            {
                return GetEvent(CurrentIndex);
            }
        }
        public string FormTitle
        {
            get
            {
                return Form.GetTitle();
            }
        }
        public FormEntryPrompt GetQuestionPrompt(FormIndex index)
        {
            if (Form.GetChild(index) is QuestionDef)
            {
                // Only QuestionDef positions get a prompt; groups and markers fall through to the
                // exception.
                return new FormEntryPrompt(Form, index, isReadOnlyMode);
            }
            throw new Exception("Invalid query for Question prompt. Non-Question object at the form index");
        }
        public FormEntryPrompt QuestionPrompt
        {
            get
            {
                return GetQuestionPrompt(CurrentIndex);
            }
        }
        public FormEntryCaption GetCaptionPrompt(FormIndex index)
        {
            return new FormEntryCaption(Form, index);
        }
        public FormEntryCaption CaptionPrompt
        {
            get
            {
                return GetCaptionPrompt(CurrentIndex);
            }
        }
        public string[] Languages
        {
            get
            {
                // Without a localizer both Languages and Language report null, and setting
                // Language does nothing.
                if (Form.GetLocalizer() != null)
                {
                    return Form.GetLocalizer().GetAvailableLocales();
                }
                return null;
            }
        }
        public int CompletedRelevantQuestionCount
        {
            get
            {
                return 0;
            }
        }
        public int TotalRelevantQuestionCount
        {
            get
            {
                return 0;
            }
        }
        public int NumQuestions
        {
            get
            {
                return Form.GetDeepChildCount();
            }
        }
        public FormIndex CurrentIndex { get; private set; }
        public string Language
        {
            get
            {
                if (Form.GetLocalizer() == null)
                {
                    return null;
                }
                return Form.GetLocalizer().GetLocale();
            }
            set
            {
                // Setting a locale on a form without a localizer is ignored rather than reported.
                if (Form.GetLocalizer() != null)
                {
                    Form.GetLocalizer().SetLocale(value);
                }
            }
        }
        public void SetQuestionIndex(FormIndex index)
        {
            if (!CurrentIndex.Equals(index))
            {
                // Runs before CurrentIndex changes so a count-driven repeat instance already
                // exists once the new index is current; reassigning an equal index skips this.
                CreateModelIfNecessary(index);
                CurrentIndex = index;
            }
        }
        public FormDef Form { get; private set; }

        public FormEntryCaption[] GetCaptionHierarchy(FormIndex index)
        {
            List<FormEntryCaption> v = new List<FormEntryCaption>();
            FormIndex walker = index;
            // Each pass moves walker one level deeper and asks Diff for the part of index that
            // stays, so the loop makes one lookup per level plus a final one after walker becomes
            // null.
            while (walker != null)
            {
                walker = walker.GetNextLevel();
                FormIndex idx = index.Diff(walker);
                FormElementBase e = Form.GetChild(idx);
                if (e != null)
                {
                    // Levels that resolve to neither a group nor a question are left out of the
                    // array.
                    if (e is GroupDef)
                    {
                        v.Add(new FormEntryCaption(Form, idx));
                    }
                    else if (e is QuestionDef)
                    {
                        v.Add(new FormEntryPrompt(Form, idx, isReadOnlyMode));
                    }
                }
            }
            FormEntryCaption[] indexes = new FormEntryCaption[v.Count];
            v.CopyTo(indexes);
            return indexes;
        }
        public FormEntryCaption[] CaptionHierarchy
        {
            get
            {
                return GetCaptionHierarchy(CurrentIndex);
            }
        }

        /// <summary>Returns true if the FormEntryPrompt is readonly.</summary>
        public bool IsIndexReadonly(FormIndex index)
        {
            // Begin and end markers are read-only without any lookup, since they have no instance
            // node.
            if (isReadOnlyMode || index.IsBeginningOfFormIndex() || index.IsEndOfFormIndex())
            {
                return true;
            }
            TreeReference reference = Form.GetChildInstanceRef(index);
            // Positions classified as 2 or 32 return early because the later lookup would need an
            // instance node, and for 2 that node is known not to resolve.
            if ((GetEvent(index) == 2 || GetEvent(index) == 32))
            {
                return false;
            }
            // For any other position the instance node's enabled state decides.
            return !Form.Instance.ResolveReference(reference).IsEnabled();
        }
        /// <summary>Returns true if the current FormEntryPrompt is readonly.</summary>
        public bool IsIndexReadonly()
        {
            return IsIndexReadonly(CurrentIndex);
        }
        /// <summary>Returns true if the FormEntryPrompt is relevant.</summary>
        public bool IsIndexRelevant(FormIndex index)
        {
            // The event picks which relevance test applies: a creatable repeat position, an
            // unbound non-linear repeat, or a plain node.
            int @event = GetEvent(index);
            bool repeatsAllowed = @event == 2;
            bool isNonLinearUnboundRepeat = @event == 32;
            bool relevant;
            TreeReference treeReference = Form.GetChildInstanceRef(index);
            if (repeatsAllowed)
            {
                // presence of JR repeat tag means that the repeats are interactively
                // controlled and so are only relevant if relevancy indicates they should be
                relevant = Form.IsRepeatRelevant(treeReference) && Form.CanCreateRepeat(treeReference, index);
            }
            else if (isNonLinearUnboundRepeat)
            {
                // Unbound non-linear repeats test only the repeat's relevance, without the
                // CanCreateRepeat check used for 2.
                relevant = Form.IsRepeatRelevant(treeReference);
            }
            else
            {
                // otherwise, we only have a node to test for relevancy
                relevant = Form.Instance.ResolveReference(treeReference).IsRelevant();
            }
            if (relevant)
            {
                // if the current node is relevant, then we should test to see if
                // all ancestors are relevant, as well
                for (FormIndex parentIndex = index; !parentIndex.IsTerminal(); parentIndex = parentIndex.GetNextLevel())
                {
                    // The loop begins at index itself and climbs with GetNextLevel until
                    // IsTerminal, so the first failing level turns the result false.
                    TreeElement parentNode = Form.Instance.ResolveReference(parentIndex.GetLocalReference());
                    if (!parentNode.IsRelevant())
                    {
                        // if the parent is not relevant, mark this field as not
                        // relevant
                        // and terminate
                        relevant = false;
                        break;
                    }
                }
            }
            return relevant;
        }
        /// <summary>Returns true if the current FormEntryPrompt is relevant.</summary>
        public bool IsIndexRelevant()
        {
            return IsIndexRelevant(CurrentIndex);
        }
        /// <summary>
        /// If the FormIndex points to a repeated group, and the number of repetitions in that group is controlled by a Count attribute.
        /// </summary>
        /// <remarks>
        /// If the FormIndex points to a repeated group, and the number of repetitions in that group is controlled by a Count attribute.
        /// Checks if there are enough repetitions in the model whose value is dependent upon the Count attribute.
        /// <p/>
        /// If the check above is successful, creates a new repetition iff the count has been increased.
        /// <p/>
        /// Model will be created if the Count attribute value is greater than the current number of repitions modelled.
        /// </remarks>
        /// <param name="index"/>
        private void CreateModelIfNecessary(FormIndex index)
        {
            // Positions outside the form, and any element that is not a repeat with a count
            // reference, leave the instance untouched.
            if (!index.IsInForm())
            {
                return;
            }
            // if this is the beginning of a repeat
            GroupDef repeat = Form.GetChild(index) as GroupDef;
            if (repeat == null)
            {
                return;
            }
            if (!repeat.GetRepeat() || repeat.GetCountReference() == null)
            {
                return;
            }
            // No answer at the count reference means no instance is created.
            IAnswerData data = Form.Instance.GetDataValue(repeat.GetCountReference());
            if (data == null)
            {
                return;
            }
            // The count may be any numeric answer (a designer calculation is a decimal), read
            // as FormDef.CanCreateRepeat reads it.
            int numRepeats = (int)Convert.ToInt64(data.UnPack(), System.Globalization.CultureInfo.InvariantCulture);
            // The count is converted through Convert.ToInt64, which rounds a fractional value to
            // the nearest even integer, e.g. 2.5 gives 2.
            TreeReference destRef = Form.GetChildInstanceRef(index);
            // An instance that already exists is never recreated, so visiting the same position
            // twice adds at most one instance.
            if (Form.Instance.ResolveReference(destRef) != null)
            {
                return;
            }
            // Worked case: with a count of 3, instance indexes 0, 1 and 2 are created on demand
            // and index 3 is left alone.
            if (index.GetInstanceIndex() < numRepeats)
            {
                try
                {
                    Form.CreateNewRepeat(index);
                }
                catch(InvalidReferenceException e)
                {
                    // Only InvalidReferenceException is wrapped; other exceptions from
                    // CreateNewRepeat pass through unchanged.
                    throw new Exception("Invalid Reference while creting new repeat!" + e.Message);
                }
            }
        }
        /// <summary>Returns true if the referring FormEntryCaption is presentable as a compound field.</summary>
        public bool IsIndexCompoundContainer()
        {
            return IsIndexCompoundContainer(CurrentIndex);
        }
        public bool IsIndexCompoundContainer(FormIndex index)
        {
            FormEntryCaption prompt = GetCaptionPrompt(index);
            // A compound container is a non-repeat group (event 8) whose appearance hint is
            // "full", compared after ToLowerSafe so case does not matter.
            return GetEvent(index) == 8 &&
                prompt.AppearanceHint != null && 
                SharedUtils.ToLowerSafe(prompt.AppearanceHint).Equals("full");
        }
        public bool IsIndexCompoundXElement()
        {
            return IsIndexCompoundXElement(CurrentIndex);
        }
        public bool IsIndexCompoundXElement(FormIndex index)
        {
            // Only positions classified as 4 can be compound elements; groups and markers return
            // false at once.
            if (GetEvent(index) != 4)
            {
                return false;
            }
            FormEntryCaption[] captions = GetCaptionHierarchy(index);
            // Any level of the caption hierarchy being a compound container is enough.
            foreach (FormEntryCaption caption in captions)
            {
                if (IsIndexCompoundContainer(caption.FormIndex))
                {
                    return true;
                }
            }
            return false;
        }

        public FormIndex[] CompoundIndices
        {
            get
            {
                return GetCompoundIndices(CurrentIndex);
            }
        }

        public FormIndex[] GetCompoundIndices(FormIndex container)
        {
            List<FormIndex> bindings = new List<FormIndex>();
            FormIndex walker;
            // Walks forward with IncrementIndex while Form.IsSubXElement still places walker under
            // container, keeping only positions that IsIndexRelevant accepts.
            for (walker = IncrementIndex(container); FormIndex.IsSubXElement(container, walker); walker = IncrementIndex(walker))
            {
                if (IsIndexRelevant(walker))
                {
                    bindings.Add(walker);
                }
            }
            FormIndex[] indexes = new FormIndex[bindings.Count];
            for (int i = 0; i < bindings.Count; i++)
            {
                indexes[i] = bindings[i];
            }
            return indexes;
        }

        /// <summary>Returns the repeat structure specified at construction time.</summary>
        /// <remarks>
        /// Returns the repeat structure specified at construction time.
        /// <p/>
        /// Assumed to be one of: <br/>
        /// RepeatStructureLinear: traditional XForms linear repeat behavior
        /// Does not support unbound repeats. <br/>
        /// RepeatStructureNonLinear: un-bounded hierarchical repeat
        /// behavior Supports unbounded repeats.
        /// </remarks>
        public int RepeatStructure
        {
            get
            {
                return repeatStructure;
            }
        }

        public FormIndex IncrementIndex(FormIndex index)
        {
            // Descends into groups by default; passing false makes the step skip a group's
            // children and move to the next sibling or up.
            return IncrementIndex(index, true);
        }

        public FormIndex IncrementIndex(FormIndex index, bool descend)
        {
            List<int> indexes = new List<int>();
            List<int> multiplicities = new List<int>();
            List<FormElementBase> elements = new List<FormElementBase>();
            // The end marker is a fixed point, so repeated calls stay at the end.
            if (index.IsEndOfFormIndex())
            {
                return index;
            }
            if (index.IsBeginningOfFormIndex())
            {
                // From the beginning the lists stay empty and the helper descends into child 0 of
                // the form, unless the form has no children.
                if (Form.Children == null || Form.Children.Count == 0)
                {
                    return FormIndex.CreateEndOfFormIndex();
                }
            }
            else
            {
                Form.CollapseIndex(index, indexes, multiplicities, elements);
            }
            IncrementHelper(indexes, multiplicities, elements, descend);
            // An empty list after the step means the walk climbed out of the last top-level
            // element.
            if (indexes.Count == 0)
            {
                return FormIndex.CreateEndOfFormIndex();
            }
            return Form.BuildIndex(indexes, multiplicities, elements);
        }

        private void IncrementHelper(List<int> indexes, List<int> multiplicities, List<FormElementBase> elements, bool descend)
        {
            // pos is the deepest level, or -1 for the beginning marker, where the form itself acts
            // as the parent.
            int pos = indexes.Count - 1;
            bool repeatStructureLinear = false;
            if (pos == -1 || elements[pos] is GroupDef)
            {
                if (pos >= 0 && ((GroupDef)elements[pos]).GetRepeat())
                {
                    if (repeatStructure == RepeatStructureNonLinear)
                    {
                        // A non-linear whole-repeat position is never descended into; the flag
                        // below makes the climb loop skip it as a repeat and step to its next
                        // sibling.
                        if (multiplicities.Last() == IndefiniteMultiplicity)
                        {
                            descend = false;
                            repeatStructureLinear = true;
                        }
                    }
                    else if (Form.Instance.ResolveReference(Form.GetChildInstanceRef(elements, multiplicities)) == null)
                    {
                        // Linear case: a repeat position whose instance node does not resolve (the
                        // add-another prompt) is treated the same way, so the walk moves past the
                        // repeat.
                        descend = false;
                        repeatStructureLinear = true;
                    }
                }
                if (descend)
                {
                    // descend into deepest, next-most group
                    indexes.Add(0);
                    multiplicities.Add(0);
                    // Descent always enters child 0 with multiplicity 0, taking the child from the
                    // form when pos is -1.
                    elements.Add((pos == -1 ? Form : elements[pos]).GetChild(0));

                    // if this is a new unbound repeat, set its multiplicity to -1
                    if (repeatStructure == RepeatStructureNonLinear && elements.Last() is GroupDef && ((GroupDef)elements.Last()).GetRepeat())
                    {
                        // A repeat reached by descent in non-linear mode starts at the
                        // whole-repeat position rather than instance 0.
                        multiplicities[multiplicities.Count - 1] = IndefiniteMultiplicity;
                    }
                    return;
                }
            }
            while (pos >= 0)
            {
                // Climbing out of a repeat instance lands back on the same repeat: linear mode
                // moves to the next instance, non-linear mode returns to the whole-repeat
                // position.
                if (!repeatStructureLinear && elements[pos] is GroupDef && ((GroupDef)elements[pos]).GetRepeat())
                {
                    if (repeatStructure == RepeatStructureNonLinear)
                    {
                        multiplicities[pos] = IndefiniteMultiplicity;
                    }
                    else
                    {
                        // Worked case: after the last child of instance 0 of a linear repeat, the
                        // climb sets multiplicity 1 here, and GetEvent then reports 16 or 2
                        // depending on whether instance 1 exists.
                        multiplicities[pos] = multiplicities[pos] + 1;
                    }
                    return;
                }
                FormElementBase parentElement = pos == 0 ? Form : elements[pos - 1];
                int curIndex = indexes[pos];
                // With no further sibling the level is dropped and the loop retries one level up;
                // the flag is cleared so an enclosing repeat is treated normally.
                if (curIndex + 1 >= parentElement.Children.Count)
                {
                    indexes.RemoveAt(pos);
                    multiplicities.RemoveAt(pos);
                    elements.RemoveAt(pos);
                    pos--;
                    repeatStructureLinear = false;
                }
                else
                {
                    indexes[pos] = curIndex + 1;
                    // Moving to a sibling resets multiplicity to 0, so a linear repeat reached
                    // this way starts at its first instance.
                    multiplicities[pos] = 0;
                    elements[pos] = parentElement.GetChild(curIndex + 1);
                    // if this is a new unbound repeat, set its multiplicity to -1
                    if (repeatStructure == RepeatStructureNonLinear && elements.Last() is GroupDef && ((GroupDef)elements.Last()).GetRepeat())
                    {
                        multiplicities[multiplicities.Count - 1] = IndefiniteMultiplicity;
                    }
                    return;
                }
            }
        }
        public FormIndex DecrementIndex(FormIndex index)
        {
            List<int> indexes = new List<int>();
            List<int> multiplicities = new List<int>();
            List<FormElementBase> elements = new List<FormElementBase>();
            // The beginning marker is a fixed point, mirroring the end marker in IncrementIndex.
            if (index.IsBeginningOfFormIndex())
            {
                return index;
            }
            if (index.IsEndOfFormIndex())
            {
                // From the end marker the lists stay empty and the helper descends to the last
                // element of the form.
                if (Form.Children == null || Form.Children.Count == 0)
                {
                    return FormIndex.CreateBeginningOfFormIndex();
                }
            }
            else
            {
                Form.CollapseIndex(index, indexes, multiplicities, elements);
            }
            DecrementHelper(indexes, multiplicities, elements);
            if (indexes.Count == 0)
            {
                // An empty list means the step climbed above the first top-level element.
                return FormIndex.CreateBeginningOfFormIndex();
            }
            return Form.BuildIndex(indexes, multiplicities, elements);
        }
        private void DecrementHelper(List<int> indexes, List<int> multiplicities, List<FormElementBase> elements)
        {
            int pos = indexes.Count - 1;
            if (pos != -1)
            {
                int curIndex = indexes[pos];
                int curRepIndex = multiplicities[pos];
                // In non-linear mode a concrete repeat instance steps back to its whole-repeat
                // position before anything else.
                if (repeatStructure == RepeatStructureNonLinear && elements.Last() is GroupDef && ((GroupDef)elements.Last()).GetRepeat() && multiplicities.Last() != IndefiniteMultiplicity)
                {
                    multiplicities[pos] = IndefiniteMultiplicity;
                    return;
                }
                else if (repeatStructure != RepeatStructureNonLinear && curRepIndex > 0)
                {
                    // Linear case: moving to the previous instance then falls through to the
                    // descent below, landing on the last leaf of that instance.
                    multiplicities[pos] = curRepIndex - 1;
                }
                else if (curIndex > 0)
                {
                    // Moving to the previous sibling; if that sibling is a repeat, or has no
                    // instance node, the index stops on it instead of descending.
                    indexes[pos] = curIndex - 1;
                    multiplicities[pos] = 0;
                    elements[pos] = (pos == 0 ? Form : elements[pos - 1]).GetChild(curIndex - 1);
                    if (SetRepeatNextMultiplicity(elements, multiplicities))
                    {
                        return;
                    }
                }
                else
                {
                    // At child 0 the step goes up to the enclosing group itself rather than into
                    // another subtree.
                    indexes.RemoveAt(pos);
                    multiplicities.RemoveAt(pos);
                    elements.RemoveAt(pos);
                    return;
                }
            }
            // Descends through last children until a QuestionDef, starting from the form when the
            // lists are empty.
            FormElementBase e = pos < 0 ? Form : elements[pos];
            while (!(e is QuestionDef))
            {
                int size = e.Children.Count;
                int lastIndex = size - 1;
                e = e.GetChild(lastIndex);
                indexes.Add(lastIndex);
                multiplicities.Add(0);
                elements.Add(e);
                // Each new level is checked so the descent stops on a repeat instead of entering
                // it.
                if (SetRepeatNextMultiplicity(elements, multiplicities))
                {
                    return;
                }
            }
        }
        /// <summary>
        /// Sets the multiplicity of the deepest element and returns true when that element is
        /// repeatable or has no instance node. It returns false for an ordinary existing node.
        /// </summary>
        private bool SetRepeatNextMultiplicity(List<FormElementBase> elements, List<int> multiplicities)
        {
            TreeReference elementRef = Form.GetChildInstanceRef(elements, multiplicities);
            TreeElement element = Form.Instance.ResolveReference(elementRef);
            if (element == null || element.Repeatable)
            {
                // Linear case: the multiplicity becomes the number of siblings with the node's
                // name, i.e. the position just past the last instance, e.g. 3 for instances 0 to
                // 2; a missing node gives 0.
                int rawElementMult = element == null ? 0 : Form.Instance.ResolveReference(elementRef.GetParentRef()).GetChildMultiplicity(element.Name);
                multiplicities[multiplicities.Count - 1] = repeatStructure == RepeatStructureNonLinear ? IndefiniteMultiplicity : rawElementMult;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Is there a template node that has a count attribute that is different than the number of created repeat
        /// models?
        /// </summary>
        /// <param name="parent">the group to test</param>
        /// <returns>
        /// true iff the node or any of its descendants is a repeat group with a count reference;
        /// <p/>
        /// false otherwise
        /// </returns>
        private bool ContainsRepeatGuesses(FormElementBase parent)
        {
            // The search is depth-first and returns as soon as any repeat with a count reference
            // is found, starting with the form itself.
            if (parent is GroupDef && ((GroupDef)parent).GetRepeat() && ((GroupDef)parent).GetCountReference() != null)
            {
                return true;
            }
            // Elements without a child list end that branch of the search.
            List<FormElementBase> children = parent.Children;
            if (children == null)
            {
                return false;
            }
            foreach (FormElementBase child in children)
            {
                if (ContainsRepeatGuesses(child))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
