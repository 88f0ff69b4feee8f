/*
 * Task vocabularies: what a task asks of the user, the built-in task values that can be inserted
 * into output, recurrence settings and schedule state, task status, and the list views. Unset
 * values take the first member, so a new task status is Draft and a recurrence ends Never by
 * default. The built-in tokens follow the same pattern as the entry and form built-ins: an
 * uppercase token, a Display name and a Description.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Synotec.Common
{
    /// <summary>
    /// Instruction has no Display attribute, unlike the other two activities.
    /// </summary>
    [Translatable]
    public enum TaskActivityType
    {
        [Display(Name = "Fill Out Form")]
        FillOutForm,
        [Display(Name = "Read Doc")]
        ReadDoc,
        Instruction
    }
    
    /// <summary>
    /// The location tokens split the completion point into address text plus separate latitude and
    /// longitude. The time tokens come in local and UTC pairs, like the entry ones.
    /// </summary>
    public enum TaskBuiltIn
    {
        [System.ComponentModel.DataAnnotations.Display(Name = "Task Additional Information", Description = "Inserts the additional information that was specified on the task")]
        TASKADDITIONALINFO,
        [System.ComponentModel.DataAnnotations.Display(Name = "Task Complete At Address", Description = "Inserts the address text (if any) for the location at which this task should be completed")]
        TASKCOMPLETEAT,
        [System.ComponentModel.DataAnnotations.Display(Name = "Task Complete At Latitude", Description = "Inserts the GPS latitude (in decimal degrees) of the location at which this task should be completed")]
        TASKCOMPLETEATLAT,
        [System.ComponentModel.DataAnnotations.Display(Name = "Task Complete At Longitude", Description = "Inserts the GPS longitude (in decimal degrees) of the location at which this task should be completed")]            
        TASKCOMPLETEATLON,
        [System.ComponentModel.DataAnnotations.Display(Name = "Task Complete By Date & Time", Description = "Inserts the date and time that this task must be completed by")]
        TASKCOMPLETEBY,
        [System.ComponentModel.DataAnnotations.Display(Name = "Task Complete By Date & Time UTC", Description = "Inserts the date and time that this task must be completed by in UTC")]
        TASKCOMPLETEBYUTC,
        [System.ComponentModel.DataAnnotations.Display(Name = "Task External Id", Description = "Inserts the task external id")]
        TASKEXTERNALID,
        [System.ComponentModel.DataAnnotations.Display(Name = "Task GUID", Description = "Inserts the unique 36 character identifier string of this task. The identifier string is unique across all tasks.")]
        TASKGUID,
        [System.ComponentModel.DataAnnotations.Display(Name = "The full Task GUID containing dashes", Description = "Inserts the unique 36 character identifier string of this task. The identifier string is unique across all tasks")]
        TASKGUIDFULL,
        [System.ComponentModel.DataAnnotations.Display(Name = "Task Description", Description = "Inserts the task description")]
        TASKNAME,
        /// <summary>
        /// Per its Description the distance is in meters, so a value of 250 means the task must be
        /// done within 250 meters of the complete-at point.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Display(Name = "Task Perform Within", Description = "Inserts the distance in meters from the task complete at location that this task must be completed within")]
        TASKPERFORMWITHIN,
        [System.ComponentModel.DataAnnotations.Display(Name = "Task Start Time", Description = "Inserts the date and time that the task was started on the user's device. This is a device time and may be inaccurate if the device is not reliable at keeping time.")]
        TASKSTARTTIME,
        [System.ComponentModel.DataAnnotations.Display(Name = "Task Start Time UTC", Description = "Inserts the date and time that the task was started on the user's device converted to UTC. This is a device time and may be inaccurate if the device is not reliable at keeping time.")]
        TASKSTARTTIMEUTC,
        [System.ComponentModel.DataAnnotations.Display(Name = "Task Status", Description = "Inserts the current task status")]
        TASKSTATUS
    }
    [Translatable]
    public enum TaskRecurringEndsType
    {
        Never,
        After,
        On
    }
    /// <summary>
    /// Unknown is declared last, so an unset schedule status reads as NotStarted rather than
    /// Unknown.
    /// </summary>
    [Translatable]
    public enum TaskRecurringScheduleStatus { 
        [Display(Name = "Not Started")]
        NotStarted,
        [Display(Name = "In Progress")]
        InProgress,
        Finished,
        [Display(Name = "Empty Schedule")]
        EmptySchedule,
        Unknown
    }
    [Translatable]
    public enum TaskRecurringType
    {
        Daily,
        Weekly,
        Monthly
    }
    /// <summary>
    /// This name matches System.Threading.Tasks.TaskStatus. A file that imports both namespaces
    /// must qualify it to avoid an ambiguous reference.
    /// </summary>
    [Translatable]
    public enum TaskStatus
    {
        Draft,
        Sent,
        Accepted,
        Rejected,
        [Display(Name = "In Progress")]
        InProgress,
        Completed
    }
    /// <summary>
    /// Selects the current or the recurring task list, as the Display labels show.
    /// </summary>
    [Translatable]
    public enum TaskType
    {
        [Display(Name = "Current Tasks")]
        CurrentTasks,
        [Display(Name = "Recurring Tasks")]
        RecurringTasks
    }
}
