using NRosa.Core.Model;
using NRosa.Core.Model.Data;
using NRosa.Core.Model.Data.Helper;
using NRosa.Core.Model.Instance;
using NRosa.Xform.Util;

namespace NRosa.Form.Api
{
    /// <summary>
    /// Moves through a form and writes answers into its instance. Stepping skips positions that
    /// are not relevant; the event codes returned are those of FormEntryModel.GetEvent.
    /// </summary>
    public class FormEntryController
    {
        public const int CONTROL_INPUT = 1;

        public const int EVENT_END_OF_FORM = 1;
        public const int EVENT_PROMPT_NEW_REPEAT = 2;
        public const int EVENT_QUESTION = 4;
        public const int EVENT_GROUP = 8;

        public FormEntryController(FormEntryModel model)
        {
            Model = model;
        }

        public FormEntryModel Model { get; private set; }

        /// <summary>
        /// Checks the answer for the current question and stores it only when it is valid.
        /// </summary>
        public AnswerValidationResult AnswerQuestion(IAnswerData data, bool forceSet)
        {
            return AnswerQuestion(Model.CurrentIndex, data, forceSet);
        }

        /// <summary>
        /// Checks the answer for the question at index and stores it only when it is valid; an
        /// invalid answer leaves the stored one as it was.
        /// </summary>
        public AnswerValidationResult AnswerQuestion(FormIndex index, IAnswerData data, bool forceSet)
        {
            AnswerValidationResult result = ValidateAnswer(index, data);
            if (result == AnswerValidationResult.OK)
            {
                SaveAnswer(index, data, forceSet);
            }
            return result;
        }

        /// <summary>
        /// Checks an answer for the question at index without storing it: an empty answer fails
        /// only when the question is required; any other answer must satisfy the question's
        /// constraint, evaluated as if the answer were stored. Empty answers and questions that
        /// copy from an itemset are not checked against the constraint.
        /// </summary>
        public AnswerValidationResult ValidateAnswer(FormIndex index, IAnswerData data)
        {
            TreeElement element = GetQuestionElement(index);
            if (IsEmpty(data))
            {
                return element.IsRequired() ? AnswerValidationResult.RequiredButEmpty : AnswerValidationResult.OK;
            }
            QuestionDef question = Model.Form.GetChild(index) as QuestionDef;
            if (question != null && question.IsComplex())
            {
                return AnswerValidationResult.OK;
            }
            return Model.Form.EvaluateConstraint(element.GetRef(), data) ? AnswerValidationResult.OK : AnswerValidationResult.ConstraintViolated;
        }

        /// <summary>
        /// Stores the answer for the current question.
        /// </summary>
        public bool SaveAnswer(IAnswerData data, bool forceSet)
        {
            return SaveAnswer(Model.CurrentIndex, data, forceSet);
        }

        /// <summary>
        /// Writes the answer into the question's node (with the hidden column fields of a chosen
        /// row), recomputes what depends on it and tells the node's observers that the answer
        /// changed. When the answer equals the stored one nothing happens, unless forceSet asks
        /// for the recomputation anyway. Returns whether anything was done.
        /// </summary>
        public bool SaveAnswer(FormIndex index, IAnswerData data, bool forceSet)
        {
            TreeElement element = GetQuestionElement(index);
            if (!forceSet && Serialize(element.GetValue()) == Serialize(data))
            {
                return false;
            }
            Model.Form.SetAnswerAndTriggerAll(data, element.GetRef(), element, forceSet);
            return true;
        }

        /// <summary>
        /// Moves to the next relevant position (a question, group, repeat or the end of the form).
        /// </summary>
        public int StepToNextEvent()
        {
            return StepEvent(true);
        }

        /// <summary>
        /// Moves to the previous relevant position (a question, group, repeat or the beginning of
        /// the form).
        /// </summary>
        public int StepToPreviousEvent()
        {
            return StepEvent(false);
        }

        /// <summary>
        /// Moves to index whether it is relevant or not; repeats that jr:count asks for are made
        /// on the way. Returns the event at index.
        /// </summary>
        public int JumpToIndex(FormIndex index)
        {
            Model.SetQuestionIndex(index);
            return Model.GetEvent(index);
        }

        /// <summary>
        /// Adds the repeat instance that index points at (normally the "add another?" prompt).
        /// </summary>
        public void NewRepeat(FormIndex index)
        {
            try
            {
                Model.Form.CreateNewRepeat(index);
            }
            catch (InvalidReferenceException e)
            {
                throw new InvalidOperationException("Could not add a repeat: " + e.Message, e);
            }
        }

        /// <summary>
        /// Adds the repeat instance at the current position.
        /// </summary>
        public void NewRepeat()
        {
            NewRepeat(Model.CurrentIndex);
        }

        /// <summary>
        /// Removes the innermost repeat instance holding the current position; the instances after
        /// it move down one place and what depends on the repeat is recomputed. Returns the index of
        /// the removed instance, which now points at the next instance or at the "add another?"
        /// prompt.
        /// </summary>
        public FormIndex DeleteRepeat()
        {
            FormIndex repeatIndex = GetRepeatInstanceIndex(Model.CurrentIndex);
            if (repeatIndex == null)
            {
                throw new InvalidOperationException("The current position is not inside a repeat.");
            }
            return Model.Form.DeleteRepeat(repeatIndex);
        }

        private int StepEvent(bool forward)
        {
            FormIndex index = Model.CurrentIndex;
            do
            {
                index = forward ? Model.IncrementIndex(index) : Model.DecrementIndex(index);
            }
            while (index.IsInForm() && !Model.IsIndexRelevant(index));
            return JumpToIndex(index);
        }

        private TreeElement GetQuestionElement(FormIndex index)
        {
            if (Model.GetEvent(index) != EVENT_QUESTION)
            {
                throw new InvalidOperationException("There is no question at this position of the form.");
            }
            TreeElement element = Model.GetTreeElement(index);
            if (element == null)
            {
                throw new InvalidOperationException("The question at " + index.GetReference() + " has no node in the instance.");
            }
            return element;
        }

        private static bool IsEmpty(IAnswerData data)
        {
            if (data == null || data.Value == null)
            {
                return true;
            }
            if (data.Value is string text)
            {
                return text.Length == 0;
            }
            if (data.Value is List<Selection> selections)
            {
                return selections.Count == 0;
            }
            return false;
        }

        /// <summary>
        /// The index cut after its innermost repeat level; null when no level is a repeat.
        /// </summary>
        private FormIndex GetRepeatInstanceIndex(FormIndex index)
        {
            if (!index.IsInForm())
            {
                return null;
            }
            List<int> indexes = new List<int>();
            List<int> multiplicities = new List<int>();
            List<FormElementBase> elements = new List<FormElementBase>();
            Model.Form.CollapseIndex(index, indexes, multiplicities, elements);
            for (int i = elements.Count - 1; i >= 0; i--)
            {
                if (elements[i] is GroupDef group && group.GetRepeat())
                {
                    int count = i + 1;
                    return Model.Form.BuildIndex(indexes.GetRange(0, count), multiplicities.GetRange(0, count), elements.GetRange(0, count));
                }
            }
            return null;
        }

        private static string Serialize(IAnswerData data)
        {
            return data == null ? null : XFormAnswerDataSerializer.SerializeAnswerData(data);
        }
    }
}
