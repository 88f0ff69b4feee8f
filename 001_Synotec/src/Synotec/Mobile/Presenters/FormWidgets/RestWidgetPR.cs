/*
 * Runs a REST call configured on the form for a hidden field and stores the outcome as that
 * field's answer. The request description comes from the element's "restRequest" JSON attribute.
 * TryExecuteRequest is reached from RefreshWidget on a hint-text change; it checks the optional
 * condition and queues RestWidget on the form's background worker. RestWidget evaluates the URL,
 * body and headers against the form and skips calls that are unchanged or already answered. It
 * sends the rest through the ServiceStack helpers with RequestFilter and ResponseFilter attached.
 * HandleResponse and SetAnswer turn the body and the captured status into an answer such as
 * "200|{...}".
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Synotec.Common;
using Synotec.Common.ServiceModel.Screens;
using Synotec.Mobile.Models;
using Synotec.Mobile.Pages;
using LegacyServiceStack.NotForNewDevelopment.HttpUtils;
using NRosa.Core.Model;
using NRosa.Core.Model.Data;
using NRosa.Form.Api;
using Synotec.Common.Utils;
using ServiceStack;

namespace Synotec.Mobile.Presenters.FormWidgets
{
    public class RestWidgetPR : FormWidgetPresenter<Pages.FormWidgets.RestVWidget>
    {
        /// <summary>
        /// Applied to every request as HttpWebRequest.Timeout in RequestFilter, giving each call 10
        /// seconds.
        /// </summary>
        const int REQ_TIMEOUT_MS = 10_000; // in milliseconds
        /// <summary>
        /// HandleResponse rejects a body of 40,001 characters or more with an alert and leaves the
        /// stored answer unchanged; exactly 40,000 is accepted.
        /// </summary>
        const int MAX_RESP_LENGTH = 40_000; // maximum allowed length in characters for answer string

        protected ScreenDesignRESTRequest RestRequest { get; set; }
        /// <summary>
        /// Checked only when Event is OnCondition; a missing attribute gives an empty formula.
        /// </summary>
        protected string RequestCondition => Model.FormElement.GetAttributeValue("formulaValue") ?? string.Empty;
        public ScreenDesignEvent Event => Model.FormElement.GetAttributeValueEnum("restEvent", ScreenDesignEvent.OnLoad);

        /// <summary>
        /// Current answer in "status|body" form, seeded from the model so the auto-number check in
        /// RestWidget can see an answer saved earlier.
        /// </summary>
        string _answerText;
        public RestWidgetPR(FormEntryPrompt model, FormPR parent) : base(model, parent)
        {
            _answerText = model.AnswerText;
            // A missing "restRequest" attribute falls back to a new, empty
            // ScreenDesignRESTRequest.
            RestRequest = Model.FormElement.FromJsonAttribute<ScreenDesignRESTRequest>("restRequest", new ScreenDesignRESTRequest());
        }

        /// <summary>
        /// Joins the status code and the body with '|', using 200 when no code is given and an
        /// empty string for a null body; for example 404 with body "Not found" becomes "404|Not
        /// found". Nothing is stored once Model is null.
        /// </summary>
        void SetAnswer(string answer, HttpStatusCode? code = null)
        {
            if (Model == null)
            {
                return;
            }
            _answerText = $"{(int)(code ?? HttpStatusCode.OK)}|{answer ?? string.Empty}";
            HandleAnswerChangedOnBgWorker(runInline: false);
        }

        /// <summary>
        /// The last evaluated URL and body are compared case-insensitively in RestWidget to skip an
        /// identical call; _lastCode is written by ResponseFilter and read by HandleResponse after
        /// the helper returns.
        /// </summary>
        string _lastUrl;
        string _lastBody;
        HttpStatusCode _lastCode;

        /// <summary>
        /// Request hook passed to each ServiceStack call; it sets the timeout and the header values
        /// RestWidget evaluated before sending.
        /// </summary>
        void RequestFilter(HttpWebRequest request)
        {
            request.Timeout = REQ_TIMEOUT_MS;
            if (_lastHeaders?.Count > 0)
            {
                request.SetRequestHeaders(_lastHeaders);;
            }
        }
        /// <summary>
        /// Response hook that captures the HTTP status, because the helpers return only the body
        /// string.
        /// </summary>
        void ResponseFilter(HttpWebResponse response)
        {
            _lastCode = response.StatusCode;
        }

        /// <summary>
        /// Receives the body from each helper call that returns; an over-long body raises an alert
        /// naming the field and the limit, with the limit formatted with group separators, instead
        /// of becoming the answer.
        /// </summary>
        void HandleResponse(string responseBody)
        {
            if (Model == null)
            {
                return;
            }
            
            if (responseBody?.Length > MAX_RESP_LENGTH)
            {
                Parent.ShowAlert(AppStrings.Current.RestMaxLengthError.FormatWith(Model.DataName, MAX_RESP_LENGTH.ToString("N0")));
                return;
            }
            SetAnswer(responseBody, _lastCode);
        }

        /// <summary>
        /// _isExecuting stops a second request being queued while one is pending or running; it is
        /// cleared in RestWidget's finally block or when queuing throws. _lastHeaders holds the
        /// evaluated headers for RequestFilter.
        /// </summary>
        bool _isExecuting;
        List<KeyValue> _lastHeaders;
        
        /// <summary>
        /// Checks condition (if any) and executes RestRequest (if any)
        /// </summary>
        public void TryExecuteRequest()
        {
            // Returning while a request is in flight keeps repeated hint-text refreshes from
            // piling up background work.
            if (RestRequest is null || Model is null || _isExecuting)
            {
                return;
            }
            try
            {
                // If this is for the 'when to request' field then check the condition first
                if (Event == ScreenDesignEvent.OnCondition && !Model.EvalFormulaBool(RequestCondition))
                {
                    return;
                }

                // Make the webrequest on the background thread
                _isExecuting = true;
                // The flag is set before queuing, so a call arriving before RestWidget starts is
                // already turned away.
                Parent.BgWorker.Queue(RestWidget, false);
            }
            catch (Exception ex)
            {
                // Resetting here is needed because RestWidget, whose finally clears the flag,
                // never runs when the condition or the queuing throws.
                _isExecuting = false;
                Parent?.ShowAlert(ex.Message.StripSynotecMentions());
            }
        }

        void RestWidget()
        {
            try
            {
                // URL and body may hold form expressions, evaluated against the current answers on
                // each run.
                var url = Model.EvalText(RestRequest.Url);
                var rawBody = Model.EvalText(RestRequest.Body);
                
                // If this is an existing entry do not run an auto number request on screen load if we already have an answer (so it's not run when viewing a screen)
                bool isExistingEntry = Parent?.IsExistingEntry ?? false;
                // Needs at least one character before and after
                // "/api/mobile/v2/formentry/autonumber" in the evaluated URL.
                bool isAutoNumberApi = new Regex(@".+\/api\/mobile\/v2\/formentry\/autonumber.+").IsMatch(url);
                bool haveStatusAnswer = _answerText.HasValue() && isExistingEntry;
                // A stored answer "200|42" splits to "200", which parses to HttpStatusCode.OK, so
                // the request is skipped; a stored "500|..." or a new entry lets it run.
                if (isAutoNumberApi && haveStatusAnswer && Enum.TryParse(_answerText.Split('|')[0], out HttpStatusCode code) && code == HttpStatusCode.OK)
                {
                    return;
                }
                
                var isJson = RestRequest.Format.IsJson();
                if (isJson)
                {
                    // Escaping happens before the comparison below, so both the stored and the
                    // sent body are in escaped form.
                    rawBody = rawBody.EscapeJson();
                }
                
                // Both values are recorded before the request is sent, so a later run with the
                // same URL and body is skipped even if this call failed.
                if (url.FastEqualsIgnoreCase(_lastUrl) && rawBody.FastEqualsIgnoreCase(_lastBody))
                {
                    return; // No changes, don't execute request
                }
                
                _lastUrl = url;
                _lastBody = rawBody;
                // Headers are rebuilt from their expressions each run; with none configured the
                // field stays null and RequestFilter adds nothing.
                _lastHeaders = null;
                if (RestRequest.Headers?.Count > 0)
                {
                    _lastHeaders = RestRequest.Headers.Select(h => new KeyValue(h.Key, Model.EvalText(h.Val))).ToList();
                }

                // Get message and apply default text if needed
                var message = RestRequest.DialogMessage.GetDefaultText();
                if (!message.HasValue())
                {
                    message = T.ReceivingData;
                }
                
                // SetBusy(false) in the finally block runs on every path out of the try block,
                // including the early returns above.
                Parent?.SetBusy(true, message, forceUpdate: true);

                // URL-encoded requests send the evaluated FormData pairs, not the body text, and
                // accept only POST, PUT and PATCH; any other verb shows an alert and sends
                // nothing.
                if (RestRequest.Format == RESTFormat.UrlEncoded)
                {
                    var formData = new NameValueCollection();
                    if (RestRequest.FormData.HasValues())
                    {
                        foreach (var kv in RestRequest.FormData)
                        {
                            formData.Add(kv.Key, Model.EvalText(kv.Val));
                        }
                    }
                    
                    switch (RestRequest.Verb)
                    {
                        case "POST":
                            HandleResponse(ServiceStackHttpUtils.PostToUrl(_lastUrl, formData.ToFormUrlEncoded(), requestFilter: RequestFilter, responseFilter: ResponseFilter));
                            break;
                        case "PUT":
                            HandleResponse(ServiceStackHttpUtils.PutToUrl(_lastUrl, formData.ToFormUrlEncoded(), requestFilter: RequestFilter, responseFilter: ResponseFilter));
                            break;
                        case "PATCH":
                            HandleResponse(ServiceStackHttpUtils.PatchToUrl(_lastUrl, formData.ToFormUrlEncoded(), requestFilter: RequestFilter, responseFilter: ResponseFilter));
                            break;
                        default:
                            Parent?.ShowAlert("Only POST, PUT and PATCH verbs are supported for URL Encoded requests");
                            break;
                    }
                    return; // Return as we used our own logic
                }
                
                // Format chooses the JSON or XML helper, which sends the stored _lastBody; GET and
                // DELETE send no body, and a verb not listed sends nothing and leaves the answer
                // unchanged.
                switch (RestRequest.Verb)
                {
                    case "POST":
                        HandleResponse(isJson ? ServiceStackHttpUtils.PostJsonToUrl(_lastUrl, _lastBody, requestFilter: RequestFilter, responseFilter: ResponseFilter) :
                                                ServiceStackHttpUtils.PostXmlToUrl(_lastUrl, _lastBody, requestFilter: RequestFilter, responseFilter: ResponseFilter));
                        break;
                    case "PUT":
                        HandleResponse(isJson ? ServiceStackHttpUtils.PutJsonToUrl(_lastUrl, _lastBody, requestFilter: RequestFilter, responseFilter: ResponseFilter) :
                                                ServiceStackHttpUtils.PutXmlToUrl(_lastUrl, _lastBody, requestFilter: RequestFilter, responseFilter: ResponseFilter));
                        break;
                    case "PATCH":
                        HandleResponse(isJson ? ServiceStackHttpUtils.PatchJsonToUrl(_lastUrl, _lastBody, requestFilter: RequestFilter, responseFilter: ResponseFilter) :
                                                ServiceStackHttpUtils.PatchXmlToUrl(_lastUrl, _lastBody, requestFilter: RequestFilter, responseFilter: ResponseFilter));
                        break;
                    case "GET":
                        HandleResponse(isJson ? ServiceStackHttpUtils.GetJsonFromUrl(_lastUrl, requestFilter: RequestFilter, responseFilter: ResponseFilter) :
                                                ServiceStackHttpUtils.GetXmlFromUrl(_lastUrl, requestFilter: RequestFilter, responseFilter: ResponseFilter));
                        break;
                    case "DELETE":
                        // The same request and response filters apply, so the timeout, headers
                        // and stored status are handled as for the other verbs.
                        HandleResponse(ServiceStackHttpUtils.DeleteFromUrl(_lastUrl, requestFilter: RequestFilter, responseFilter: ResponseFilter));
                        break;
                }
            }
            catch (Exception ex)
            {
                // With a null Model there is neither an alert nor an answer change.
                if (Model == null)
                {
                    return;
                }
                Parent.ShowAlert(ex.Message.StripSynotecMentions());
                // The error body and status become the answer, so a failed call that returned a
                // status is recorded too.
                var status = ex.GetStatus();
                // Only errors that carry an HTTP status update the answer, e.g. a 404 with its
                // error body becomes "404|<body>"; other failures only show the alert.
                if (status != null)
                {
                    SetAnswer(ex.GetResponseBody(), status);
                }
            }
            finally
            {
                // Cleared on success, failure and early return alike, so the next
                // TryExecuteRequest can queue again.
                _isExecuting = false;
                ((PagePresenterBase<FormScreen, FormVPage>)Parent)?.SetBusy(false);
            }
        }

        /// <summary>
        /// A hint-text change is the trigger for a request; every other change goes to the base
        /// presenter.
        /// </summary>
        public override void RefreshWidget(FormElementStateChange changeFlag)
        {
            if (changeFlag == FormElementStateChange.HintText)
            {
                TryExecuteRequest();
            }
            else
            {
                base.RefreshWidget(changeFlag);
            }
        }

        public override IAnswerData GetAnswer()
        {
            // Whitespace-only or cleared text counts as no answer.
            return !string.IsNullOrWhiteSpace(_answerText) ? new StringData(_answerText) : null;
        }

        public override void ClearAnswer()
        {
            _answerText = null;
            HandleAnswerChangedOnBgWorker(clearHotData: true);
        }

        protected override void InitialiseView()
        {
            base.InitialiseView();
            // The visibility function is removed and Visible set false, so the widget stays hidden
            // and only carries the answer.
            VView.VisibleFn = null;
            VView.Visible = false;
        }
    }
}
