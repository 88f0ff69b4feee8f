/*
 * Control kinds available in a form screen design, plus how a form binds to a data source.
 */
using ServiceStack;
using System.ComponentModel.DataAnnotations;

namespace Synotec.Common.ServiceModel.Screens
{
    /// <summary>
    /// Several kinds come in pairs, such as group and endgroup, or inputChecklist and
    /// inputChecklistItem.
    /// </summary>
    public enum FormDesignControlType
    {
        inputText,
        inputNumeric,
        inputDate,
        inputMedia,
        inputGalleryMedia,
        inputLocation,
        inputChoices,
        inputHidden,
        inputAutoNumber,
        inputDataSource,
        inputBarcode,
        inputOcr,
        inputQR,
        inputNFC,
        inputSketch,
        inputSignature,
        inputStep,
        inputAction,
        inputFile,
        inputRest,
        section,
        group,
        tableWidget,
        tableSection,
        flowLayoutWidget,
        galleryWidget,
        gallerySection,
        endgroup,
        titleBar,
        inputTask,
        inputChecklist,
        inputChecklistItem,
        inputGeolist,
        inputGeolistItem
    }

    /// <summary>
    /// Matches FormElementBindType member for member, so casting between them keeps None, Upsert
    /// and Delete aligned.
    /// </summary>
    public enum FormDesignDataSourceBindType
    {
        None,
        Upsert,
        Delete
    }    
}
