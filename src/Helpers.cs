/*
 * Builds HTML fragments for ASP.NET MVC views by string concatenation: drop-downs, radio groups,
 * date and date-time inputs, and paging footers. It also holds a few unrelated utilities:
 * rendering a view to a string, extracting a zip archive, hashing text, checking an IP or host
 * against fixed lists, and shortening text. ValueText, Select and Radio all read the same
 * "value:text;value:text" list format, or take their options from code objects instead. The
 * HtmlHelper extensions return MvcHtmlString, so Razor writes their markup without encoding it.
 * Select and DateTimeBox build their option lists through GetHour, GetMinute, GetYearOption,
 * GetMonthOption and GetFromToOption. The class holds no state, so its methods can be called in
 * any order.
 */
using GARVEDOR.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Mvc;
using GARVEDOR.Model.ENUM;
using ICSharpCode.SharpZipLib.Zip;


public static class Helpers
{
    /// <summary>
    /// Parses ';'-separated "value:text" pairs into BaseModel items, keeping their order and any
    /// duplicates. For "1:Yes;0:No" it returns value "1" with text "Yes", then value "0" with text
    /// "No". A segment with no ':' makes [1] throw IndexOutOfRangeException, and so does the empty
    /// segment left by a trailing ';'. Anything after a second ':' is dropped, and a null vt throws
    /// on Split.
    /// </summary>
    public static IList<BaseModel> ValueText(string vt)
    {
        IList<BaseModel> lstTemp = new List<BaseModel>();
        foreach (string data in vt.Split(';'))
        {
            lstTemp.Add(new BaseModel() { value = data.Split(':')[0], text = data.Split(':')[1] });
        }
        return lstTemp;
    }

    /// <summary>
    /// Packs a TextDic's settings into a ViewDataDictionary under short fixed keys, so whatever
    /// view reads it must use the same key names. Null properties are stored as null entries, not
    /// left out.
    /// </summary>
    public static ViewDataDictionary DicText(TextDic dic)
    {
		ViewDataDictionary dictResult = new ViewDataDictionary()
		{
					{ "name", dic.Name },
					{ "df", dic.DF },
					{ "value", dic.Value },
					{ "special", dic.Special },
					{ "cssclass", dic.CssClass },
					{ "onchange", dic.OnChange },
                    { "ph", dic.PH },
                    { "style", dic.Style },
                };
        // For editable fields the key is absent rather than set to another value, so a reader that
        // looks it up must allow for it being missing.
        if (dic.IsReadOnly)
        {
            dictResult.Add("read", "1");
        }

        return dictResult;
    }

    /// <summary>
    /// Uses the same key scheme as DicText, but with "selected" in place of "value" and no
    /// read-only, placeholder or style keys.
    /// </summary>
    public static ViewDataDictionary DicSelect(SelectDic dic)
    {
        ViewDataDictionary dictResult = new ViewDataDictionary()
        {
                    { "name", dic.Name },
                    { "df", dic.DF },
                    { "selected", dic.Selected },
                    { "special", dic.Special },
                    { "cssclass", dic.CssClass },
                    { "onchange", dic.OnChange },
                };
        return dictResult;
    }

    /// <summary>
    /// Renders one date-time field as four controls that share data-groupname. A hidden input
    /// carries the full value under the model name, a datepicker box shows the date part, and two
    /// selects hold the hour and minute. The value is read by fixed positions, so it must follow a
    /// "yyyy-MM-dd HH:mm" layout: characters 0–9 are the date, 11–12 the hour and 14–15 the minute.
    /// </summary>
    public static MvcHtmlString DateTimeBox(this HtmlHelper helper, DateTimeBox d)
    {
        // Null becomes empty so the Length guards below cannot throw on a missing value.
        d.Value = d.Value ?? "";
        StringBuilder sb = new StringBuilder();

        // Each part is filled only when the value is long enough for it. For a 10-character
        // date-only value, the date box is filled, but Length > 12 fails, so no hour option is
        // selected, and the minute is left unselected the same way. The hidden input's id swaps
        // '.' for '_', while the visible controls use d.Id with the suffixes Date, Hour and
        // Minute.
        sb.Append(@"<input type=""hidden"" id=""" + d.Name.Replace(".","_") + @""" name=""" + d.Name + "\" value=\"" + d.Value + @""" class=""datetime"" />"
                    + @"<input type=""text"" class=""datepicker datetime datetimedate"" value=""" + ((d.Value.Length > 9) ? d.Value.Substring(0, 10) : "") + @""" data-groupname=""" + d.Name + "\" id=\"" + d.Id + @"Date"" />"
                    + @"<select class=""datetime datetimehour"" data-groupname=""" + d.Name + "\" id=\"" + d.Id + @"Hour"">"
                    + GetHour((d.Value.Length > 12) ? d.Value.Substring(11, 2) : "") + @"</select>"
                    + @"<select class=""datetime datetimeminute"" data-groupname=""" + d.Name + "\" id=\"" + d.Id + @"Minute"">"
                    + GetMinute((d.Value.Length > 15) ? d.Value.Substring(14, 2) : "") + @"</select>");
        return MvcHtmlString.Create(sb.ToString());
    }


    /// <summary>
    /// Renders a single datepicker box showing only the first 10 characters of the value; a null or
    /// shorter value yields an empty box. name keeps the raw model name, while id has its dots
    /// replaced by underscores.
    /// </summary>
    public static MvcHtmlString DateBox(this HtmlHelper helper, DateBox d)
    {
        StringBuilder sb = new StringBuilder();

        sb.Append(@"<input type=""text"" class=""datepicker date"" value=""" + ((((d.Value ?? "").Length) > 9) ? d.Value.Substring(0, 10) : "") + "\"" + " name=\"" + d.Name + @""" id=""" + d.Name.Replace(".", "_") + @""" />");

        return MvcHtmlString.Create(sb.ToString());
    }

    /// <summary>
    /// Builds 24 options, "00" to "23", and selects the one whose two-digit text equals sv. sv must
    /// therefore be zero-padded ("07", not "7") to match, and an empty sv selects none.
    /// </summary>
    private static string GetHour(string sv)
    {
        StringBuilder sb = new StringBuilder();
        for(int i = 0; i < 24; i++)
        {
            sb.Append("<option value=\"" + i.ToString("00") + "\" " + ((sv == i.ToString("00")) ? "selected" : "") + ">" + i.ToString("00") + "시</option>");
        }
        return sb.ToString();
    }
    /// <summary>
    /// Works like GetHour but for 60 minute options, "00" to "59", with the same zero-padding rule
    /// for sv.
    /// </summary>
    private static string GetMinute(string sv)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < 60; i++)
        {
            sb.Append("<option value=\"" + i.ToString("00") + "\" " + ((sv == i.ToString("00")) ? "selected" : "") + ">" + i.ToString("00") + "분</option>");
        }
        return sb.ToString();
    }



    /// <summary>
    /// Builds a select element. With Special null, it lists ComCodes if present, else pairs parsed
    /// from ListData, else nothing. With Special set, it ignores both and uses the built-in option
    /// set chosen by the switch.
    /// </summary>
    public static MvcHtmlString Select(this HtmlHelper helper, Select s)
    {
        var sname = s.Name;
        var spname = s.Name.Replace(".", "_");
        // The onchange attribute is left out entirely when no handler is given, rather than
        // written empty.
        var sonchange = string.IsNullOrEmpty(s.OnChange) ? "" : "onchange='" + s.OnChange + "'";
        StringBuilder sbSelectOption = new StringBuilder();
        sbSelectOption.Append(@"");
        // ComCodes takes priority: ListData is read only when ComCodes is null, so an empty
        // ComCodes list gives no options even when ListData is filled.
        if(s.ComCodes != null)
        {
            foreach(var t in s.ComCodes)
            {
                // An option is selected only when its value exactly equals s.Selected, with no
                // trimming or case folding.
                sbSelectOption.Append(string.Format("<option value='{0}' {1}>{2}</option>", t.value, ((t.value == s.Selected) ? "selected" : ""), t.text));
            }
        } else if (!string.IsNullOrEmpty(s.ListData))
        {
            foreach(var d in s.ListData.Split(';'))
            {
                // ListData uses the same format as ValueText and throws the same way on a segment
                // that has no ':'.
                sbSelectOption.Append(string.Format("<option value='{0}' {1}>{2}</option>", d.Split(':')[0], ((d.Split(':')[0] == s.Selected) ? "selected" : ""), d.Split(':')[1]));
            }
        }

        StringBuilder sb = new StringBuilder();

        // A Special value that the switch does not handle falls to default, and the method then
        // returns an empty string.
        if (s.Special != null)
        {
            switch (s.Special)
            {
                case Special.Picker12:
                    // This variant emits numbered options 1 through 100 and, unlike the other
                    // cases, writes no class or style attribute.
                    sb.Append(string.Format(@"<select id='{0}' name='{1}' {2}>{3}</select>", spname, sname, sonchange, 
                        (string.IsNullOrEmpty(s.DefaultText) ? "" : "<option value=''>" + s.DefaultText + "</option>")
                        + GetFromToOption(1, 100, "회차", s.Selected)));
                    break;
                case Special.PickerYear:
                    // Years run from the fixed 2018 to one past the current year (see
                    // GetYearOption). The width is fixed at 100px, with s.Style appended after it.
                    sb.Append(string.Format(@"<select id='{0}' name='{1}' {2} class='" + s.CssClass + "' style='width: 100px;"+ s.Style + "'>{3}</select>", spname, sname, sonchange,
                        (string.IsNullOrEmpty(s.DefaultText) ? "" : "<option value=''>" + s.DefaultText + "</option>")
                        + GetYearOption(2018, s.Selected)));
                    break;
                case Special.PickerOpened:
                    // Two fixed options with values "1" and "0"; the one equal to s.Selected is
                    // marked selected.
                    sb.Append(string.Format(@"<select id='{0}' name='{1}' {2} class='" + s.CssClass + "' style='width: 100px;" + s.Style + "'>{3}</select>", spname, sname, sonchange,
                        (string.IsNullOrEmpty(s.DefaultText) ? "" : "<option value=''>" + s.DefaultText + "</option>")
                        + "<option value='1'" + ((s.Selected == "1") ? "selected" : "") + ">개시</option><option value='0'" + ((s.Selected == "0") ? "selected" : "") + ">종료</option>"));
                    break;
                case Special.PickerAmonth:
                    // Months 1 to 12 are not zero-padded, so Selected must be "3" rather than "03"
                    // to match.
                    sb.Append(string.Format(@"<select id='{0}' name='{1}' {2} class='" + s.CssClass + "' style='width: 100px;" + s.Style + "'>{3}</select>", spname, sname, sonchange,
                        (string.IsNullOrEmpty(s.DefaultText) ? "" : "<option value=''>" + s.DefaultText + "</option>")
                        + GetMonthOption(s.Selected)));
                    break;
                default:
                    break;
            }
        }
        else
        {
            // A leading default option is added when either DefaultText or DefaultValue is
            // non-empty. A value with no text therefore gives a blank-labelled option, and text
            // with no value gives value ''.
            sb.Append(string.Format(@"<select id='{0}' name='{1}' {2} style='" + s.Style + "'>{3}</select>", spname, sname, sonchange,
                        ((string.IsNullOrEmpty(s.DefaultText) && string.IsNullOrEmpty(s.DefaultValue)) ? "" : "<option value='" + s.DefaultValue + "'>" + s.DefaultText + "</option>")
                        + sbSelectOption));       
        }

        return MvcHtmlString.Create(sb.ToString());
    }

    /// <summary>
    /// Emits options for every year from minYear up to and including the server's current year plus
    /// one. If minYear is beyond that bound, the result is empty. Selection compares selected with
    /// the year's plain ToString text.
    /// </summary>
    public static string GetYearOption(int minYear, string selected)
    {
        string strYears = "";
        for(int y = minYear; y < DateTime.Now.Year + 2; y ++)
        {
            strYears += string.Format("<option value='{0}'" + ((selected == y.ToString()) ? "selected" : "") + ">{0}년도</option>", y);
        }
        return strYears;
    }

    /// <summary>
    /// Emits options 1 to 12, matched against selected as unpadded numbers.
    /// </summary>
    public static string GetMonthOption(string selected)
    {
        string strMonths = "";
        for (int m = 1; m < 13; m++)
        {
            strMonths += string.Format("<option value='{0}'" + ((selected == m.ToString()) ? "selected" : "") + ">{0}월</option>", m);
        }
        return strMonths;
    }

    /// <summary>
    /// Renders a radio group. The fixed Special kinds each emit exactly two radios, values "1" and
    /// "0", differing only in their labels and in which comes first. Custom parses ListData, and a
    /// null Special iterates ComCodes. Every radio shares the name ir.Name and gets the id Name
    /// plus its value, which its label targets through for.
    /// </summary>
    public static MvcHtmlString Radio(this HtmlHelper helper, InputRadio ir)
    {
        StringBuilder sb = new StringBuilder();

        if (ir.Special != null)
        {
            switch (ir.Special)
            {
                case Special.Use:
                    // {1} is the onchange attribute: the given handler, or radioed(this) when none
                    // is supplied. {2} fills data-rname with ChangeId, or with an empty string. A
                    // radio is checked only when Selected equals "1" or "0" exactly, so any other
                    // Selected leaves both unchecked.
                    sb.Append(string.Format(@"<span><input type=""radio"" id=""{0}1"" name=""{0}"" value=""1"" {1} data-rname=""{2}"" " + ((ir.Selected == "1") ? "checked" : "") + @" />&nbsp;<label for=""{0}1"">사용&nbsp;&nbsp;</label></span>"
                        + @"<span><input type=""radio"" id=""{0}0"" name=""{0}"" value=""0"" {1} data-rname=""{2}"" " + ((ir.Selected == "0") ? "checked" : "") + @" />&nbsp;<label for=""{0}0"">사용안함&nbsp;&nbsp;</label></span>", 
                        ir.Name, ((string.IsNullOrEmpty(ir.OnChange)) ? "onchange=\"javascript:radioed(this);\"" : "onchange =\"" + ir.OnChange + "\""), ((ir.ChangeId == null) ? "" : ir.ChangeId)));
                    break;
                case Special.Exclude:
                    sb.Append(string.Format(@"<span><input type=""radio"" id=""{0}1"" name=""{0}"" value=""1"" {1} data-rname=""{2}"" " + ((ir.Selected == "1") ? "checked" : "") + @" />&nbsp;<label for=""{0}1"">제외&nbsp;&nbsp;</label></span>"
                        + @"<span><input type=""radio"" id=""{0}0"" name=""{0}"" value=""0"" {1} data-rname=""{2}"" " + ((ir.Selected == "0") ? "checked" : "") + @" />&nbsp;<label for=""{0}0"">제외안함&nbsp;&nbsp;</label></span>",
                        ir.Name, ((string.IsNullOrEmpty(ir.OnChange)) ? "onchange=\"javascript:radioed(this);\"" : "onchange =\"" + ir.OnChange + "\""), ((ir.ChangeId == null) ? "" : ir.ChangeId)));
                    break;
                case Special.Open:
                    sb.Append(string.Format(@"<span><input type=""radio"" id=""{0}1"" name=""{0}"" value=""1"" {1} data-rname=""{2}"" " + ((ir.Selected == "1") ? "checked" : "") + @" />&nbsp;<label for=""{0}1"">개시&nbsp;&nbsp;</label></span>"
                        + @"<span><input type=""radio"" id=""{0}0"" name=""{0}"" value=""0"" {1} data-rname=""{2}"" " + ((ir.Selected == "0") ? "checked" : "") + @" />&nbsp;<label for=""{0}0"">종료&nbsp;&nbsp;</label></span>",
                        ir.Name, ((string.IsNullOrEmpty(ir.OnChange)) ? "onchange=\"javascript:radioed(this);\"" : "onchange =\"" + ir.OnChange + "\""), ((ir.ChangeId == null) ? "" : ir.ChangeId)));
                    break;
                case Special.PostGb:
                    sb.Append(string.Format(@"<span><input type=""radio"" id=""{0}1"" name=""{0}"" value=""1"" {1} data-rname=""{2}"" " + ((ir.Selected == "1") ? "checked" : "") + @" />&nbsp;<label for=""{0}1"">공개&nbsp;&nbsp;</label></span>"
                        + @"<span><input type=""radio"" id=""{0}0"" name=""{0}"" value=""0"" {1} data-rname=""{2}"" " + ((ir.Selected == "0") ? "checked" : "") + @" />&nbsp;<label for=""{0}0"">비공개&nbsp;&nbsp;</label></span>",
                        ir.Name, ((string.IsNullOrEmpty(ir.OnChange)) ? "onchange=\"javascript:radioed(this);\"" : "onchange =\"" + ir.OnChange + "\""), ((ir.ChangeId == null) ? "" : ir.ChangeId)));
                    break;
                case Special.Approval:
                    sb.Append(string.Format(@"<span><input type=""radio"" id=""{0}1"" name=""{0}"" value=""1"" {1} data-rname=""{2}"" " + ((ir.Selected == "1") ? "checked" : "") + @" />&nbsp;<label for=""{0}1"">승인&nbsp;&nbsp;</label></span>"
                        + @"<span><input type=""radio"" id=""{0}0"" name=""{0}"" value=""0"" {1} data-rname=""{2}"" " + ((ir.Selected == "0") ? "checked" : "") + @" />&nbsp;<label for=""{0}0"">대기&nbsp;&nbsp;</label></span>",
                        ir.Name, ((string.IsNullOrEmpty(ir.OnChange)) ? "onchange=\"javascript:radioed(this);\"" : "onchange =\"" + ir.OnChange + "\""), ((ir.ChangeId == null) ? "" : ir.ChangeId)));
                    break;
                case Special.YesNo:
                    sb.Append(string.Format(@"<span><input type=""radio"" id=""{0}1"" name=""{0}"" value=""1"" {1} data-rname=""{2}"" " + ((ir.Selected == "1") ? "checked" : "") + @" />&nbsp;<label for=""{0}1"">예&nbsp;&nbsp;</label></span>"
                        + @"<span><input type=""radio"" id=""{0}0"" name=""{0}"" value=""0"" {1} data-rname=""{2}"" " + ((ir.Selected == "0") ? "checked" : "") + @" />&nbsp;<label for=""{0}0"">아니오&nbsp;&nbsp;</label></span>",
                        ir.Name, ((string.IsNullOrEmpty(ir.OnChange)) ? "onchange=\"javascript:radioed(this);\"" : "onchange =\"" + ir.OnChange + "\""), ((ir.ChangeId == null) ? "" : ir.ChangeId)));
                    break;
                case Special.NoYes:
                    // NoYes, and WriteType below, put the "0" radio first; all other fixed kinds
                    // put "1" first.
                    sb.Append(string.Format(@"<span><input type=""radio"" id=""{0}0"" name=""{0}"" value=""0"" {1} data-rname=""{2}"" " + ((ir.Selected == "0") ? "checked" : "") + @" />&nbsp;<label for=""{0}0"">아니오&nbsp;&nbsp;</label></span>"
                        + @"<span><input type=""radio"" id=""{0}1"" name=""{0}"" value=""1"" {1} data-rname=""{2}"" " + ((ir.Selected == "1") ? "checked" : "") + @" />&nbsp;<label for=""{0}1"">예&nbsp;&nbsp;</label></span>",
                        ir.Name, ((string.IsNullOrEmpty(ir.OnChange)) ? "onchange=\"javascript:radioed(this);\"" : "onchange =\"" + ir.OnChange + "\""), ((ir.ChangeId == null) ? "" : ir.ChangeId)));
                    break;
                case Special.WriteType:
                    sb.Append(string.Format(@"<span><input type=""radio"" id=""{0}0"" name=""{0}"" value=""0"" {1} data-rname=""{2}"" " + ((ir.Selected == "0") ? "checked" : "") + @" />&nbsp;<label for=""{0}0"">일반글&nbsp;&nbsp;</label></span>"
                        + @"<span><input type=""radio"" id=""{0}1"" name=""{0}"" value=""1"" {1} data-rname=""{2}"" " + ((ir.Selected == "1") ? "checked" : "") + @" />&nbsp;<label for=""{0}1"">상위고정글&nbsp;&nbsp;</label></span>",
                        ir.Name, ((string.IsNullOrEmpty(ir.OnChange)) ? "onchange=\"javascript:radioed(this);\"" : "onchange =\"" + ir.OnChange + "\""), ((ir.ChangeId == null) ? "" : ir.ChangeId)));
                    break;
                case Special.Custom:
                    // Each ListData segment becomes one radio whose id is Name followed by the
                    // value, so two segments with the same value produce the same id. A null
                    // ListData throws here, as does a segment with no ':'.
                    foreach(string r in ir.ListData.Split(';'))
                    {
                        sb.Append(string.Format(@"<span><input type=""radio"" id=""{0}{1}""  name=""{0}"" value=""{1}"" {2} data-rname=""{3}"" " + ((ir.Selected == r.Split(':')[0]) ? "checked" : "") + @" />&nbsp;<label for=""{0}{1}"">{4}&nbsp;&nbsp;</label></span>",
                        ir.Name, r.Split(':')[0],((string.IsNullOrEmpty(ir.OnChange)) ? "onchange=\"javascript:radioed(this);\"" : "onchange =\"" + ir.OnChange + "\""), ((ir.ChangeId == null) ? "" : ir.ChangeId), r.Split(':')[1]));
                    }
                    break;
                default:
                    break;
            }
        }
        else
        {
            // With no Special, ComCodes must be non-null. Each entry's ccode gives the value and
            // id suffix, cname gives the label, and each radio sits in an inline-block span.
            foreach (var r in ir.ComCodes)
            {
                sb.Append(string.Format(@"<span style=""display: inline-block;""><input type=""radio"" id=""{0}{3}"" name=""{0}"" value=""{3}"" {1} data-rname=""{2}"" " + ((ir.Selected == r.ccode.ToString()) ? "checked" : "") + @" />&nbsp;<label for=""{0}{3}"">{4}&nbsp;&nbsp;</label>&nbsp;</span>",
                        ir.Name, ((string.IsNullOrEmpty(ir.OnChange)) ? "onchange=\"javascript:radioed(this);\"" : "onchange =\"" + ir.OnChange + "\""), ((ir.ChangeId == null) ? "" : ir.ChangeId), r.ccode, r.cname));
            }
        }

        return MvcHtmlString.Create(sb.ToString());
    }

    /// <summary>
    /// Renders a panel footer holding a hidden pagenum field set to currentPage and the record
    /// count with thousands separators. When there is more than one page, it adds first,
    /// previous-block, numbered, next-block and last links that call methodname(page, this). Pages
    /// are 1-based, and page numbers are grouped into blocks of pagesToShowSize.
    /// </summary>
    public static MvcHtmlString Pager(this HtmlHelper helper, int currentPage, int pagesToShowSize, int pageSize, int totalRecords, string methodname = "gopage")
    {
        StringBuilder sb = new StringBuilder("<footer class='panel-footer'>"
            + "<input type='hidden' id='pagenum' name='pagenum' value='" + currentPage.ToString() + "' />"
                +"<div class='row'>");
        sb.Append("<div class='col-sm-6 text-left'>"
            + "<small class='text-muted inline m-t-sm m-b-sm'>" + totalRecords.ToString("#,0") + " 개의 데이터 " + "</small>"
                       + "</div>" );

        // When every record fits on one page, only the count is shown. This early return closes
        // the row div and the footer that the opening builder left open.
        if (totalRecords <= pageSize)
        {
            return MvcHtmlString.Create(sb + "</div></footer>");
        }

        sb.Append("<div class='col-sm-6 text-right text-center-xs'>"
            +"<ul class='pagination pagination-sm m-t-none m-b-none'>");

        //if no records were returned, we don't need to show any pagination links!
        if (totalRecords > 0)
        {
            //calculate total pages for results
            int totalPages = (int)Math.Ceiling((float)totalRecords / (float)pageSize);

            //calculate the range of page numbers to display
            int startPageIndex = (currentPage - (currentPage - 1) % pagesToShowSize);
            // Example: currentPage 13, pagesToShowSize 10, pageSize 10 and totalRecords 245 give
            // totalPages 25 and startPageIndex 13 − (12 % 10) = 11. lastPageInRange is then 20, so
            // pages 11–20 are listed.
            int lastPageInRange = startPageIndex + (pagesToShowSize - 1);
            // The last block is cut at totalPages: with currentPage 23 in the example, the block
            // 21–30 is trimmed to 21–25.
            if (totalPages < lastPageInRange)
            {
                lastPageInRange = totalPages;
            }

            //calculate first and last range pages links values
            int firstPagePreviousRange = Math.Max(startPageIndex - pagesToShowSize, 1);
            // In the example, previous goes to max(11 − 10, 1) = 1 and next goes to min(21, 25) =
            // 21. In the first block, previous stays at page 1; in the last block, next points at
            // totalPages itself.
            int firstPageNextRange = Math.Min(lastPageInRange + 1, totalPages);

            // The double chevron always jumps to page 1, whatever the current block.
            sb.Append("<li><a href='#' onclick='javascript:" + methodname + "(1, this);'><i class='fa fa-chevron-left'></i><i class='fa fa-chevron-left'></i></a></li>");
            // The single chevron jumps to the first page of the previous block, as computed above.
            sb.Append("<li><a href='#' onclick='javascript:" + methodname + "(" + firstPagePreviousRange.ToString() + ", this);'><i class='fa fa-chevron-left'></i></a>");
            for (var i = startPageIndex; i <= lastPageInRange; i++)
            {
                // The current page is shown as an active item with no onclick, so clicking it does
                // not reload.
                if (i == currentPage)
                {
                    sb.AppendFormat("<li class='active'><a href='#' style='cursor: default;' /><strong>{0}</strong></a></li>", i);
                }
                else
                {
                    sb.Append("<li><a href='#' onclick='javascript:" + methodname + "(" + i.ToString() + ", this);'>" + i.ToString() + "</a></li>");
                }
            }
            // The single right chevron jumps to the first page of the next block, or to the last
            // page when already in the last block.
            sb.Append("<li><a href='#' onclick='javascript:" + methodname + "(" + firstPageNextRange.ToString() + ", this);'><i class='fa fa-chevron-right'></i></a></li>");
            // The double right chevron always jumps to totalPages.
            sb.Append("<li><a href='#' onclick='javascript:" + methodname + "(" + totalPages.ToString() + ", this);'><i class='fa fa-chevron-right'></i><i class='fa fa-chevron-right'></i></a></li>");
        }
        sb.Append("</ul></div></div></footer>");
        return MvcHtmlString.Create(sb.ToString());
    }

    /// <summary>
    /// Uses the same block arithmetic as Pager (see the worked example there), but renders a plain
    /// paging div with no record count and with text links. Its script calls take the form
    /// methodname(fid, pid, page, this), passing the form id and the hidden field id through to the
    /// function.
    /// </summary>
    public static MvcHtmlString Pager2(this HtmlHelper helper, int currentPage, int pagesToShowSize, int pageSize, int totalRecords, string methodname = "gopage", string fid = "mform", string pid = "pagenum")
    {
        //used to store the cached return html value
        StringBuilder sb = new StringBuilder("<div class='paging'>"
            + "<input type='hidden' id='pagenum' name='pagenum' value='" + currentPage.ToString() + "' />");

        // With one page or fewer, only the hidden field inside the div is returned.
        if (totalRecords <= pageSize)
        {
            return MvcHtmlString.Create(sb + "</div>");
        }

        //if no records were returned, we don't need to show any pagination links!
        if (totalRecords > 0)
        {
            //calculate total pages for results
            int totalPages = (int)Math.Ceiling((float)totalRecords / (float)pageSize);

            //calculate the range of page numbers to display
            int startPageIndex = (currentPage - (currentPage - 1) % pagesToShowSize);
            int lastPageInRange = startPageIndex + (pagesToShowSize - 1);
            if (totalPages < lastPageInRange)
            {
                lastPageInRange = totalPages;
            }

            //calculate first and last range pages links values
            int firstPagePreviousRange = Math.Max(startPageIndex - pagesToShowSize, 1);
            int firstPageNextRange = Math.Min(lastPageInRange + 1, totalPages);

            sb.Append("<a href=\"#\" class=\"first\" onclick=\"javascript:" + methodname + "('" + fid + "','" + pid + "',1, this);\">맨앞</a> ");
            sb.Append("<a href=\"#\" class=\"prev\"onclick=\"javascript:" + methodname + "('" + fid + "','"+ pid + "'," + firstPagePreviousRange.ToString() + ", this);\" > 이전</a><ul>");
            for (var i = startPageIndex; i <= lastPageInRange; i++)
            {
                if (i == currentPage)
                {
                    // The current page gets the "on" class and a link with no onclick.
                    sb.AppendFormat("<li class=\"on\"><a href=\"#\">" + i.ToString() + "</a></li> ");
                }
                else
                {
                    sb.Append("<li><a href=\"#\" onclick=\"javascript:" + methodname + "('" + fid + "','" + pid + "'," + i.ToString() + ", this);\">" + i.ToString() + "</a></li> ");
                }
            }
            sb.Append("</ul><a href=\"#\" class=\"next\" onclick=\"javascript:" + methodname + "('" + fid + "','" + pid + "'," + firstPageNextRange.ToString() + ", this);\">다음</a> ");
            sb.Append("<a href=\"#\" class=\"last\" onclick=\"javascript:" + methodname + "('" + fid + "','" + pid + "'," + totalPages.ToString() + ", this);\">맨뒤</a>");
        }
        sb.Append("</div>");
        return MvcHtmlString.Create(sb.ToString());
    }


    /// <summary>
    /// Emits options from start to end inclusive, each labelled with the number followed by
    /// textAppend. For (1, 3, "x", "2") it yields 1x, 2x (selected), 3x. A start greater than end
    /// gives an empty string.
    /// </summary>
    public static string GetFromToOption(int start, int end, string textAppend, string selected)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = start; i < end + 1; i++)
        {
            sb.Append("<option value='" + i.ToString() + "' " + ((i.ToString() == selected) ? "selected" : "") + ">" + i.ToString() + textAppend + "</option>");
        }

        return sb.ToString();
    }




    /// <summary>
    /// Wraps model in a new ViewDataDictionary so the view receives it as its Model, then delegates
    /// to the overload below.
    /// </summary>
    public static string RenderView(this Controller controller, string viewName, object model)
    {
        return RenderView(controller, viewName, new ViewDataDictionary(model));
    }
    /// <summary>
    /// Finds a view by name through the registered view engines, with no master name. It renders
    /// the view with the controller's current context and TempData into a StringWriter and returns
    /// the text produced. FindView's result is used unchecked, so an unknown view name ends in an
    /// exception rather than an empty string.
    /// </summary>
    public static string RenderView(this Controller controller, string viewName, ViewDataDictionary viewData)
    {
        var context = controller.ControllerContext;
        var viewEngineResult = ViewEngines.Engines.FindView(context, viewName, null);

        using (var writer = new StringWriter())
        {
            var viewContext = new ViewContext(context, viewEngineResult.View, viewData, context.Controller.TempData, writer);
            viewEngineResult.View.Render(viewContext, writer);
            // The view is released back to its engine only when Render returns normally; an
            // exception from Render skips this step.
            viewEngineResult.ViewEngine.ReleaseView(context, viewEngineResult.View);
            return writer.ToString();
        }
    }

    /// <summary>
    /// Extracts every entry of a zip archive under unZipTargetFolderPath, recreating its folders.
    /// It returns true only when every entry was written. A missing archive or any exception gives
    /// false, and entries written before the failure stay on disk. The archive is deleted only on
    /// success, and only when isDeleteZipFile is set.
    /// </summary>
    public static bool UnZipFiles(string zipFilePath, string unZipTargetFolderPath, string password = null, bool isDeleteZipFile = false)
    {
        bool result = false;

        if (System.IO.File.Exists(zipFilePath))
        {
            try
            {
                // The full target path gets exactly one trailing separator. Without it, the prefix
                // test below would accept a sibling folder whose name merely starts the same, such
                // as "outside" for a target of "out".
                string targetFolder = Path.GetFullPath(unZipTargetFolderPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                using (var stream = new ZipInputStream(System.IO.File.OpenRead(zipFilePath)))
                {
                    // A password is set only when one is given; an empty string is treated as no
                    // password.
                    if (!string.IsNullOrEmpty(password))
                        stream.Password = password;

                    ZipEntry theEntry;

                    while ((theEntry = stream.GetNextEntry()) != null)
                    {
                        // Each entry's resolved full path must lie inside the target folder. An
                        // entry such as "../a.txt" resolves outside it, throws here, and through
                        // the catch below makes the method return false. The comparison is
                        // case-sensitive.
                        if (!Path.GetFullPath(Path.Combine(unZipTargetFolderPath, theEntry.Name)).StartsWith(targetFolder))
                        {
                            throw new InvalidDataException("entry outside the target folder: " + theEntry.Name);
                        }
                        string directoryName = Path.GetDirectoryName(theEntry.Name);
                        string fileName = Path.GetFileName(theEntry.Name);

                        // A folder entry such as "dir/" has a directory part but an empty file
                        // name, so its folder is created and no file is written. CreateDirectory
                        // does nothing when the folder already exists.
                        if (!string.IsNullOrEmpty(directoryName))
                        {
                            Directory.CreateDirectory(Path.Combine(unZipTargetFolderPath, directoryName));
                        }

                        if (!string.IsNullOrEmpty(fileName))
                        {
                            string zipFileName = Path.Combine(unZipTargetFolderPath, theEntry.Name);

                            // File.Create overwrites any existing file of the same name under the
                            // target folder.
                            using (FileStream streamWriter = System.IO.File.Create(zipFileName))
                            {
                                int size = 2048;
                                byte[] data = new byte[2048];

                                // Copies the entry in 2048-byte chunks. ZipInputStream.Read
                                // returns 0 at the end of the current entry, not of the archive,
                                // so the outer loop then moves on to the next entry.
                                while ((size = stream.Read(data, 0, data.Length)) > 0)
                                {
                                    streamWriter.Write(data, 0, size);
                                }
                            }
                        }
                    }
                }

                result = true;

                // Deletion runs after the using block has closed the input stream, so the archive
                // file is no longer held open.
                if (isDeleteZipFile)
                {
                    System.IO.File.Delete(zipFilePath);
                }
            }
            catch
            {
                // Any exception is reported only as false, including the outside-folder check, a
                // wrong password or an I/O error.
                result = false;
            }
        }


        return result;
    }
    /// <summary>
    /// Returns the MD5 digest of data's UTF-8 bytes as 32 lowercase hex characters, two per byte
    /// through the x2 format. A null data throws on GetBytes.
    /// </summary>
    public static string MD5Hash(string data)
    {
        MD5 md5 = MD5.Create();

        byte[] bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(data));
        StringBuilder builder = new StringBuilder();

        foreach (byte b in bytes)
        {
            builder.AppendFormat("{0:x2}", b);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Returns true when ip or host appears in the fixed list for the requested check kind; any
    /// other kind returns false. A null ip or host is treated as empty, which matches no entry.
    /// </summary>
    public static bool IsSkipIPorHost(GARVEDOR.Base.ENUM.IpHostSkipGb gb, string ip, string host)
    {
        bool ret = false;
        ip = ip ?? "";
        host = host ?? "";

        string[] ips_Password = { "203.0.113.10" };
        string[] hosts_Password = { "console.example", "admin.example" };
        string[] ips_SmsAuth = { "203.0.113.10" };
        string[] hosts_SmsAuth = { "console.example", "admin.example" };
        
        switch(gb)
        {
            // 비밀번호 사용
            case GARVEDOR.Base.ENUM.IpHostSkipGb.PassWord:
                // The IP must match exactly. The host has any ":port" suffix removed and is
                // compared ignoring case, so "Admin.Example:8443" matches "admin.example".
                if (ips_Password.Contains(ip) || hosts_Password.Any(h => host.Split(':')[0].Equals(h, StringComparison.OrdinalIgnoreCase)))
                {
                    ret = true;
                }
                break;
            case GARVEDOR.Base.ENUM.IpHostSkipGb.SmsAuth:
                if (ips_SmsAuth.Contains(ip) || hosts_SmsAuth.Any(h => host.Split(':')[0].Equals(h, StringComparison.OrdinalIgnoreCase)))
                {
                    ret = true;
                }
                break;
            default:
                ret = false;
                break;
        }



        return ret;
    }

    /// <summary>
    /// Shortens text to at most maxLength characters, ending with "..." when it is cut. "abcdefgh"
    /// with maxLength 5 returns "ab" + "..." = "ab...", and with maxLength 8 or more it comes back
    /// unchanged. Null or empty text, or a maxLength of 0 or less, gives an empty string.
    /// </summary>
    public static string TrimString(string text, int maxLength)
    {


        if (String.IsNullOrEmpty(text) || maxLength <= 0)
        {
            return String.Empty;
        }
        else // Some requirement here that maxLength be longer than the length of "...".
            if (maxLength <= 3)
        {
            // Any maxLength from 1 to 3 returns "...", even for shorter text, because this check
            // runs before the length comparison; for 1 or 2 the result is longer than maxLength.
            return "...";
        }
        else if (text.Length <= maxLength)
        {
            return text;
        }
        else
        {
            return text.Substring(0, maxLength - 3) + "...";
        }
    }




}
