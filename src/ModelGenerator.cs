/*
 * Regenerates a block of form-helper JavaScript inside each configured entity's script file, using
 * form definitions read from the CRM organization service. For each entity, GenerateModel backs up
 * the file, removes any earlier generated block, and writes the remaining text back. It then calls
 * GenerateFormVariables, which fetches the entity's main form XML and passes it to the attribute,
 * tab, section and navigation generators. Those generators append JavaScript class definitions and
 * object tables to the shared _source buffer, which GenerateModel writes between the start and end
 * tokens. The buffer is cleared per entity, so entities are processed one at a time, and a failure
 * restores the backup for that entity only.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.IO;
using System.ServiceModel.Description;
using System.Text.RegularExpressions;
using Model = JSModelGenerator;

namespace JSModelGenerator
{
    public class ModelGenerator
    {
        /// <summary>
        /// Created in the constructor; GetEntityTypeCode and GetFormXml send every request through
        /// it.
        /// </summary>
        private IOrganizationService _orgService;
        private JsConfig _configFile;
        /// <summary>
        /// Shared buffer for one entity's generated script: every Generate and Append method writes
        /// to it, GenerateFormVariables clears it, and GenerateModel reads it once per entity.
        /// </summary>
        private StringBuilder _source;
        /// <summary>
        /// Top-level JavaScript variable that all generated objects hang off, such as
        /// Form.Attributes or Form.Tabs.Ids.
        /// </summary>
        private static string BASE_OBJECT = "Form";
        /// <summary>
        /// Used both to write the block and to find it again on the next run, so a file written
        /// with different token text keeps its old block and gets a second one.
        /// </summary>
        private static string START_TOKEN = "// START MODEL GENERATOR";
        private static string END_TOKEN = "// END MODEL GENERATOR";
        /// <summary>
        /// Characters stripped from form ids to build JavaScript property names; '{' is not listed
        /// because CleanValue turns it into '_' instead.
        /// </summary>
        private char[] INVALID_CHARS = new char[] { '!', '@', '#', '$', '%', ' ', '/', '\\', '|', '(', ')', '&', '*', '-', '}' };

        public ModelGenerator(JsConfig configFile, ClientCredentials creds)
        {
            _configFile = configFile;            
            // The service path is appended after a '/', so CrmServer is expected without a
            // trailing slash. The same credentials are passed for both credential arguments, and
            // no request is sent until the first form is fetched.
            _orgService = new OrganizationServiceProxy(new Uri(string.Format("{0}/XRMServices/2011/Organization.svc", configFile.CrmServer)), null, creds, creds);
            _source = new StringBuilder();
        }

        /// <summary>
        /// Each entity is handled inside its own try block, so one entity's failure is reported and
        /// the loop moves on to the next.
        /// </summary>
        public void GenerateModel()
        {
            // A null entity list writes nothing at all.
            if (_configFile.Entities == null)
                return;

            var directory = "";
            if (!String.IsNullOrEmpty(_configFile.JsDirectory))
                directory = _configFile.JsDirectory;
            else
                directory = System.IO.Directory.GetCurrentDirectory();

            foreach (var entity in _configFile.Entities)
            {
                if (String.IsNullOrWhiteSpace(entity.EntityName))
                {
                   Console.WriteLine("EntityName not found.");
                   continue;
                }

                // The normalised name is stored back on the entity object, so the caller's
                // configuration sees the ".js" form afterwards.
                entity.FileName = GetFileName(entity.FileName, entity.EntityName);

                // Joined with a backslash, so paths follow Windows conventions; for example
                // "scripts" and "account.js" give "scripts\account.js".
                var filePath = directory + "\\" + entity.FileName;
                var backupTxtPath = filePath + ".bak";

                try
                {
                    // An existing .bak is never overwritten, so a backup left by an earlier failed
                    // run is the one restored on the next failure. File.Copy throws if the script
                    // file does not exist, and only this entity fails.
                    if (!System.IO.File.Exists(backupTxtPath))
                        System.IO.File.Copy(filePath, backupTxtPath);

                    // The whole file is read into memory before the writer truncates it.
                    var txtContent = "";
                    using (var sr = new StreamReader(filePath))
                    {
                        txtContent = sr.ReadToEnd();
                    }
                    // The pattern is built by plain concatenation, so the tokens must contain no
                    // regex metacharacters. Singleline lets "." cross newlines, and the greedy
                    // ".*" removes everything from the first START token to the last END token, so
                    // any user script placed between two generated blocks would be removed as
                    // well. The line breaks before the block go with it, so they don't pile up
                    // run after run. If the tokens are absent, the file text is kept unchanged and
                    // a new block is appended.
                    var scriptText = Regex.Replace(txtContent, "\\s*" + START_TOKEN + "(.*)" + END_TOKEN, "", RegexOptions.Singleline);
                    // false means overwrite, so the file is truncated here; from this point until
                    // the delete below, the .bak copy is the only intact version.
                    using (var sw = new StreamWriter(filePath, false))
                    {
                        sw.Write(scriptText);

                        // CRM and XML work happens after truncation, so an error here leaves a
                        // partly written file. The using block disposes the writer before the
                        // catch runs, which lets the catch delete and replace the file.
                        GenerateFormVariables(sw, entity);

                        // WriteLine of NewLine emits two line breaks, giving one blank line before
                        // the block; the leading whitespace in the removal pattern strips them
                        // again on the next run.
                        sw.WriteLine(sw.NewLine);
                        sw.WriteLine(START_TOKEN);
                        sw.WriteLine(_source.ToString());
                        sw.WriteLine(END_TOKEN);

                        sw.Flush();
                    }

                    // Reached only after a complete write, so a .bak left on disk marks a run that
                    // did not finish.
                    System.IO.File.Delete(backupTxtPath);
                }
                catch (Exception ex)
                {
                    // When File.Copy itself failed because the script file is missing, no backup
                    // exists and nothing is restored.
                    if (System.IO.File.Exists(backupTxtPath))
                    {
                        System.IO.File.Delete(filePath);
                        System.IO.File.Move(backupTxtPath, filePath);
                    }

                    Console.WriteLine("An error has occured.  Error:  " + ex.ToString());
                }
            }
        }

        #region Private Methods
        /// <summary>
        /// Clears the buffer and declares the root object, then fetches the form XML once and gives
        /// the same string to all four generators. Each generator appends its class definition just
        /// before the objects that use it. The writer is passed through, but only _source receives
        /// output.
        /// </summary>
        private void GenerateFormVariables(StreamWriter sw, Entity entity)
        {
            _source.Clear();
            _source.Append("var " + BASE_OBJECT + "={};");

            var formXml = GetFormXml(entity);
            GenerateAttributes(sw, formXml, entity.Attributes, entity.IncludeAllAttributes);
            GenerateTabs(sw, formXml, entity.Tabs, entity.IncludeAllTabs);
            GenerateSections(sw, formXml, entity.Sections, entity.IncludeAllSections);
            GenerateNavigationItems(sw, formXml, entity.LeftNavs, entity.IncludeAllLeftNavs);
        }

        /// <summary>
        /// Ids come from the id attribute of every control element anywhere in the form XML. An
        /// element without that attribute throws here, because the List constructor forces the
        /// deferred query; GenerateModel catches the error.
        /// </summary>
        private void GenerateAttributes(StreamWriter sw, string formXml, IEnumerable<Model.Attribute> attributes, bool includeAll)
        {
            var allAttributes = new List<string>(GetEntityAttributes(formXml));
            
            List<string> attributesToGenerate = new List<string>();
            if (!includeAll)
            {
                // With includeAll off and nothing configured, not even Form.Attributes is
                // declared, so page scripts see it as undefined.
                if (attributes == null || attributes.Count() == 0)
                    return;
                
                // The result keeps the configured order but the form's casing; configured ids that
                // are not on the form are dropped.
                attributesToGenerate = new List<string>(FilterItems(allAttributes, from x in attributes select x.Id));
            }
            else
            {
                attributesToGenerate = allAttributes;
            }

            if (attributesToGenerate.Count == 0)
                return;

            // The class is emitted only when at least one object will use it.
            AppendXrmFieldClass();
            GenerateItems(sw, "Attributes", "XrmField", attributesToGenerate);
        }

        /// <summary>
        /// Same selection rules as attributes, using the name attribute of each tab under a tabs
        /// element.
        /// </summary>
        private void GenerateTabs(StreamWriter sw, string formXml, IEnumerable<Model.Tab> tabs, bool includeAll)
        {
            var allTabs = new List<string>(GetTabs(formXml));

            List<string> tabsToGenerate = new List<string>();
            if (!includeAll)
            {
                if (tabs == null || tabs.Count() == 0)
                    return;

                tabsToGenerate = new List<string>(FilterItems(allTabs, from x in tabs select x.Id));
            }
            else
            {
                tabsToGenerate = allTabs;
            }

            if (tabsToGenerate.Count == 0)
                return;

            AppendXrmTabClass();
            GenerateItems(sw, "Tabs", "XrmTab", tabsToGenerate);
        }

        /// <summary>
        /// Unlike the other generators, this one declares Form.Sections before any early return, so
        /// that object exists even when no section is selected. It then builds the Ids map for the
        /// chosen sections and creates one XrmSection per section, tab by tab, because each section
        /// object needs its tab's name.
        /// </summary>
        private void GenerateSections(StreamWriter sw, string formXml, IEnumerable<Model.Section> sections, bool includeAll)
        {
            string type = "Sections";
            _source.Append(BASE_OBJECT + "." + type + "={};");

            var allSections = new List<string>(GetSections(formXml));

            List<string> sectionsToGenerate = new List<string>();
            if (!includeAll)
            {
                // Returning here leaves Form.Sections as an empty object.
                if (sections == null || sections.Count() == 0)
                    return;

                sectionsToGenerate = new List<string>(FilterItems(allSections, from x in sections select x.Id));
            }
            else
            {
                sectionsToGenerate = allSections;
            }

            if (sectionsToGenerate.Count == 0)
                return;

            AppendXrmSectionClass();
            // generateArrays is true because no GenerateItems call has declared sectionsIds and
            // cleansectionsIds for this type.
            GenerateFields(sw, type, sectionsToGenerate, true);

            // The form XML is parsed again for every tab. Given a duplicate tab name, GetSections
            // uses the first such tab each time.
            var allTabs = new List<string>(GetTabs(formXml));
            foreach (var tab in allTabs)
            {
                var allSectionsForTab = new List<string>(GetSections(tab, formXml));

                List<string> sectionsForTabToGenerate = new List<string>();
                if (!includeAll)
                {
                    // sections is not null here: with includeAll off, the earlier check has
                    // already returned on null or empty.
                    sectionsForTabToGenerate = new List<string>(FilterItems(allSectionsForTab, from x in sections select x.Id));
                }
                else
                {
                    sectionsForTabToGenerate = allSectionsForTab;
                }

                if (sectionsForTabToGenerate.Count == 0)
                    continue;

                foreach (var section in sectionsForTabToGenerate)
                {
                    // Objects are keyed by cleaned section name alone, so a section name that
                    // repeats in another tab replaces the earlier object.
                    GenerateSection(sw, type, tab, section);
                }
            }
        }

        /// <summary>
        /// Emits a property assignment in dot notation. For example, tab "tab_1" and section
        /// "tab_1_section 2" give Form.Sections.tab_1_section2=new XrmSection('tab_1',
        /// 'tab_1_section 2'); so the cleaned name must be usable as a JavaScript identifier.
        /// </summary>
        private void GenerateSection(StreamWriter sw, string type, string tab, string sectionName)
        {
            string cleanSectionId = CleanValue(sectionName);
            _source.AppendFormat("{0}.{1}.{2}=new XrmSection('{3}', '{4}');",
                BASE_OBJECT,
                type,
                cleanSectionId,
                tab,
                sectionName
                );
        }

        /// <summary>
        /// Ids come from the Id attribute of NavBarByRelationshipItem elements under
        /// Navigation/NavBar. Element names are matched case-sensitively.
        /// </summary>
        private void GenerateNavigationItems(StreamWriter sw, string formXml, IEnumerable<Model.LeftNav> leftNavs, bool includeAll)
        {
            var allLeftNavs = new List<string>(GetNavigationItems(formXml));

            List<string> leftNavsToGenerate = new List<string>();
            if (!includeAll)
            {
                if (leftNavs == null || leftNavs.Count() == 0)
                    return;

                leftNavsToGenerate = new List<string>(FilterItems(allLeftNavs, from x in leftNavs select x.Id));
            }
            else
            {
                leftNavsToGenerate = allLeftNavs;
            }

            if (leftNavsToGenerate.Count == 0)
                return;

            AppendXrmNavigationClass();
            GenerateItems(sw, "Navigation", "XrmNavigation", leftNavsToGenerate);
        }

        /// <summary>
        /// Emits two parallel JavaScript arrays, one of raw ids and one of cleaned ids. A loop then
        /// stores new xrmObject(rawId) under each cleaned id. For example, type "Tabs" with ids
        /// ["tab 1"] yields var tabsIds=['tab 1'];var cleantabsIds=['tab1']; and
        /// Form.Tabs['tab1']=new XrmTab('tab 1').
        /// </summary>
        private void GenerateItems(StreamWriter sw, string type, string xrmObject, IEnumerable<string> ids)
        {
            _source.Append(BASE_OBJECT + "." + type + "={};");

            string arrayName = type.ToLower() + "Ids";
            string cleanArrayName = "clean" + type.ToLower() + "Ids";
            string objectIdName = type.ToLower() + "Id";
            string cleanObjectIdName = "clean" + type.ToLower() + "Id";

            // An empty list would give [''], an array holding one empty string; every caller
            // returns before this point when the list is empty.
            string arrayValues = "'" + String.Join("','", ids) + "'";
            string cleanArrayValues = "'" + String.Join("','", CleanValues(ids)) + "'";

            _source.AppendFormat("var {0}=[{1}];", arrayName, arrayValues);
            _source.AppendFormat("var {0}=[{1}];", cleanArrayName, cleanArrayValues);

            _source.AppendFormat("for (var i=0;i<{0}.length;i++)", arrayName);
            _source.Append("{");

            _source.AppendFormat("var {0}={1}[i];", objectIdName, arrayName);
            _source.AppendFormat("var {0}={1}[i];", cleanObjectIdName, cleanArrayName);
            _source.AppendFormat("{0}.{1}[{2}]=new {3}({4});", 
                BASE_OBJECT, 
                type, 
                cleanObjectIdName, 
                xrmObject,
                objectIdName
                );

            _source.Append("}");

            // Runs after the object loop, so an item whose cleaned id is "Ids" is replaced by the
            // id map.
            GenerateFields(sw, type, ids);
        }

        private void GenerateFields(StreamWriter sw, string type, IEnumerable<string> values)
        {
            GenerateFields(sw, type, values, false);
        }

        /// <summary>
        /// Builds Form.&lt;type&gt;.Ids, mapping each cleaned id to its raw id. For example,
        /// Form.Tabs.Ids['tab1'] holds 'tab 1'.
        /// </summary>
        private void GenerateFields(StreamWriter sw, string type, IEnumerable<string> values, bool generateArrays)
        {
            _source.Append(BASE_OBJECT + "." + type + ".Ids={};");

            string arrayName = type.ToLower() + "Ids";
            string cleanArrayName = "clean" + type.ToLower() + "Ids";

            string uncleanValues = "'" + String.Join("','", values) + "'";
            string cleanNames = "'" + String.Join("','", CleanValues(values)) + "'";

            // When false, the loop below reads arrays declared earlier by GenerateItems under the
            // same derived names, so this call must follow GenerateItems for the same type.
            if (generateArrays)
            {
                _source.Append("var " + arrayName + "=[" + uncleanValues + "];");
                _source.Append("var " + cleanArrayName + "=[" + cleanNames + "];");
            }

            // The loop variables are plain var declarations in the script's top scope, and every
            // generated loop reuses i, id and cleanId.
            _source.Append("for (var i = 0; i < " + arrayName + ".length; i++) {");
            _source.Append("var id = " + arrayName + "[i];");
            _source.Append("var cleanId = " + cleanArrayName + "[i];");
            _source.Append(BASE_OBJECT + "." + type + ".Ids[cleanId] = id;");
            _source.Append("}");
        }

        /// <summary>
        /// The deferred query runs when the caller wraps it in a List, and it throws if any control
        /// lacks an id.
        /// </summary>
        private IEnumerable<string> GetEntityAttributes(string formXml)
        {
            var xDoc = XElement.Parse(formXml);
            return (from elem in xDoc.Descendants("control") select elem.Attribute("id").Value);
        }

        private IEnumerable<string> GetTabs(string formXml)
        {
            var xDoc = XElement.Parse(formXml);
            return (from elem in xDoc.Descendants("tabs").Descendants("tab") select elem.Attribute("name").Value);
        }

        private IEnumerable<string> GetSections(string formXml)
        {
            return GetSections(null, formXml);
        }

        /// <summary>
        /// A null or blank tab selects sections from every tab. Otherwise First() throws when no
        /// tab has that name; the callers pass names read from the same XML.
        /// </summary>
        private IEnumerable<string> GetSections(string tab, string formXml)
        {
            var xDoc = XElement.Parse(formXml);
            if (String.IsNullOrWhiteSpace(tab))
            {
                return (from elem in xDoc.Descendants("sections").Descendants("section") select elem.Attribute("name").Value);
            }
            else
            {
                var tabs = from elem in xDoc.Descendants("tabs").Descendants("tab") select elem;
                return (from elem in tabs.Where(x => x.Attribute("name").Value == tab).First().Descendants("sections").Descendants("section") select elem.Attribute("name").Value);
            }
        }

        private IEnumerable<string> GetNavigationItems(string formXml)
        {
            var xDoc = XElement.Parse(formXml);
            return (from elem in xDoc.Descendants("Navigation").Descendants("NavBar").Descendants("NavBarByRelationshipItem") select elem.Attribute("Id").Value);
        }

        /// <summary>
        /// Matches are case-insensitive and are yielded lazily in the order of filteredItems. For
        /// example, form ids ["Name","Email"] and configured ["email","phone"] yield ["Email"]. A
        /// configured id listed twice is yielded twice.
        /// </summary>
        private IEnumerable<string> FilterItems(IEnumerable<string> allItems, IEnumerable<string> filteredItems)
        {
            foreach (var filteredItem in filteredItems)
            {
                string value = allItems.Where(x => x.Equals(filteredItem, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                if (value != null)
                    yield return value;
            }
        }

        /// <summary>
        /// ObjectTypeCode is nullable, and .Value throws if the metadata returns none; the number
        /// is then used to find the entity's forms.
        /// </summary>
        private int GetEntityTypeCode(string entityName)
        {
            var request = new RetrieveEntityRequest
            {
                EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Entity,
                LogicalName = entityName
            };

            var response = (RetrieveEntityResponse)_orgService.Execute(request);
            return response.EntityMetadata.ObjectTypeCode.Value;
        }

        /// <summary>
        /// Takes the first main form returned for the entity. The query sets no order, so with
        /// several forms and no FormName, the chosen form depends on the service. With no match,
        /// FirstOrDefault returns null and the indexer throws, which GenerateModel reports.
        /// </summary>
        private string GetFormXml(Entity entity)
        {
            var objectTypeCode = GetEntityTypeCode(entity.EntityName);
            var query = new QueryExpression("systemform");
            query.ColumnSet = new ColumnSet("formxml");
            query.Criteria.AddCondition(new ConditionExpression("type", ConditionOperator.Equal, 2)); // 2 = Main Form
            query.Criteria.AddCondition(new ConditionExpression("objecttypecode", ConditionOperator.Equal, objectTypeCode));

            if (!String.IsNullOrWhiteSpace(entity.FormName))
                query.Criteria.AddCondition(new ConditionExpression("name", ConditionOperator.Equal, entity.FormName.ToLower()));

            var request = new RetrieveMultipleRequest
            {
                Query = query
            };
            var response = (RetrieveMultipleResponse)_orgService.Execute(request);
            return response.EntityCollection.Entities.FirstOrDefault().Attributes["formxml"].ToString();
        }

        /// <summary>
        /// The generated class looks up the tab lazily and caches it. initalize shows an alert and
        /// returns false when the tab is missing, so each wrapper method then returns undefined,
        /// while exists only reports true or false.
        /// </summary>
        private void AppendXrmTabClass()
        {
            _source.Append("function XrmTab(tabName){this.TabName=tabName;this.XrmTabObject;}XrmTab.prototype=(function(){var proto={};proto.initalize=function(){if(!this.XrmTabObject)this.XrmTabObject=Xrm.Page.ui.tabs.get(this.TabName);if(!this.XrmTabObject){alert('Failed to execute the method.  The '+this.TabName+' Tab XRM object does not exist.');return false;}return true;};proto.exists=function(){if(!this.XrmTabObject)this.XrmTabObject=Xrm.Page.ui.tabs.get(this.TabName);if(!this.XrmTabObject){return false;}return true;};proto.getDisplayState=function(){if(!this.initalize())return;return this.XrmTabObject.getDisplayState();};proto.getLabel=function(){if(!this.initalize())return;return this.XrmTabObject.getLabel();};proto.getParent=function(){if(!this.initalize())return;return this.XrmTabObject.getParent();};proto.getVisible=function(){if(!this.initalize())return;return this.XrmTabObject.getVisible();};proto.setDisplayState=function(value){if(!this.initalize())return;return this.XrmTabObject.setDisplayState(value);};proto.setFocus=function(){if(!this.initalize())return;return this.XrmTabObject.setFocus();};proto.setLabel=function(value){if(!this.initalize())return;return this.XrmTabObject.setLabel(value);};proto.setVisible=function(value){if(!this.initalize())return;return this.XrmTabObject.setVisible(value);};return proto;})();");
        }

        private void AppendXrmFieldClass()
        {
            // The generated field wrapper caches two lookups. Attribute methods call
            // initalize(true) and fail only when the attribute is missing; control methods call
            // initalize(false) and fail only when the control is missing.
            _source.Append("function XrmField(fieldName){this.FieldName=fieldName;this.XrmAttribute;this.XrmControl;}XrmField.prototype=(function(){var proto={};proto.initalize=function(isAttribute){if(!this.XrmAttribute)this.XrmAttribute=Xrm.Page.getAttribute(this.FieldName);if(isAttribute&&!this.XrmAttribute){alert('Failed to execute the method.  The '+this.FieldName+' Attribute XRM object does not exist.');return false;}if(!this.XrmControl)this.XrmControl=Xrm.Page.getControl(this.FieldName);if(!isAttribute&&!this.XrmControl){alert('Failed to execute the method.  The '+this.FieldName+' Control XRM object does not exist.');return false;}return true;};proto.exists=function(){if(!this.XrmAttribute)this.XrmAttribute=Xrm.Page.getAttribute(this.FieldName);if(!this.XrmAttribute){return false;}return true;};proto.addOnChange=function(value){if(!this.initalize(true))return;return this.XrmAttribute.addOnChange(value);};proto.getAttributeType=function(){if(!this.initalize(true))return;return this.XrmAttribute.getAttributeType();};proto.getDefaultValue=function(){if(!this.initalize(true))return;return this.XrmAttribute.getDefaultValue();};proto.getFormat=function(){if(!this.initalize(true))return;return this.XrmAttribute.getFormat();};proto.getIsDirty=function(){if(!this.initalize(true))return;return this.XrmAttribute.getIsDirty();};proto.getMax=function(){if(!this.initalize(true))return;return this.XrmAttribute.getMax();};proto.getMaxLength=function(){if(!this.initalize(true))return;return this.XrmAttribute.getMaxLength();};proto.getMin=function(){if(!this.initalize(true))return;return this.XrmAttribute.getMin();};proto.getName=function(){if(!this.initalize(true))return;return this.XrmAttribute.getName();};proto.getOption=function(value){if(!this.initalize(true))return;return this.XrmAttribute.getOption(value);};proto.getOptions=function(){if(!this.initalize(true))return;return this.XrmAttribute.getOptions();};proto.getParent=function(){if(!this.initalize(true))return;return this.XrmAttribute.getParent();};proto.getPrecision=function(){if(!this.initalize(true))return;return this.XrmAttribute.getPrecision();};proto.getRequiredLevel=function(){if(!this.initalize(true))return;return this.XrmAttribute.getRequiredLevel();};proto.getSelectedOption=function(){if(!this.initalize(true))return;return this.XrmAttribute.getSelectedOption();};proto.getSubmitMode=function(){if(!this.initalize(true))return;return this.XrmAttribute.getSubmitMode();};proto.getText=function(){if(!this.initalize(true))return;return this.XrmAttribute.getText();};proto.getUserPrivilege=function(){if(!this.initalize(true))return;return this.XrmAttribute.getUserPrivilege();};proto.getValue=function(){if(!this.initalize(true))return;return this.XrmAttribute.getValue();};proto.removeOnChange=function(value){if(!this.initalize(true))return;return this.XrmAttribute.removeOnChange(value);};proto.setRequiredLevel=function(value){if(!this.initalize(true))return;return this.XrmAttribute.setRequiredLevel(value);};proto.setSubmitMode=function(value){if(!this.initalize(true))return;return this.XrmAttribute.setSubmitMode(value);};proto.setValue=function(value){if(!this.initalize(true))return;return this.XrmAttribute.setValue(value);};proto.fireOnChange=function(){if(!this.initalize(true))return;return this.XrmAttribute.fireOnChange();};proto.addCustomView=function(viewId,entityName,viewDisplayName,fetchXml,layoutXml,isDefault){if(!this.initalize(false))return;return this.XrmControl.addCustomView(viewId,entityName,viewDisplayName,fetchXml,layoutXml,isDefault);};proto.addOption=function(option,index){if(!this.initalize(false))return;return this.XrmControl.addOption(option,index);};proto.clearOptions=function(){if(!this.initalize(false))return;return this.XrmControl.clearOptions();};proto.getAttribute=function(){if(!this.initalize(false))return;return this.XrmControl.getAttribute();};proto.getControlType=function(){if(!this.initalize(false))return;return this.XrmControl.getControlType();};proto.getDefaultView=function(){if(!this.initalize(false))return;return this.XrmControl.getDefaultView();};proto.getDisabled=function(){if(!this.initalize(false))return;return this.XrmControl.getDisabled();};proto.getLabel=function(){if(!this.initalize(false))return;return this.XrmControl.getLabel();};proto.getName=function(){if(!this.initalize(false))return;return this.XrmControl.getName();};proto.getParent=function(){if(!this.initalize(false))return;return this.XrmControl.getParent();};proto.getSrc=function(){if(!this.initalize(false))return;return this.XrmControl.getSrc();};proto.getInitialUrl=function(){if(!this.initalize(false))return;return this.XrmControl.getInitialUrl();};proto.getVisible=function(){if(!this.initalize(false))return;return this.XrmControl.getVisible();};proto.refresh=function(){if(!this.initalize(false))return;return this.XrmControl.refresh();};proto.removeOption=function(value){if(!this.initalize(false))return;return this.XrmControl.removeOption(value);};proto.setDefaultView=function(viewGuid){if(!this.initalize(false))return;return this.XrmControl.setDefaultView(viewGuid);};proto.setDisabled=function(value){if(!this.initalize(false))return;return this.XrmControl.setDisabled(value);};proto.setFocus=function(){if(!this.initalize(false))return;return this.XrmControl.setFocus();};proto.setLabel=function(label){if(!this.initalize(false))return;return this.XrmControl.setLabel(label);};proto.setSrc=function(src){if(!this.initalize(false))return;return this.XrmControl.setSrc(src);};proto.setVisible=function(value){if(!this.initalize(false))return;return this.XrmControl.setVisible(value);};return proto;})();");
        }

        private void AppendXrmSectionClass()
        {
            // The generated section wrapper resolves the section through its tab name, with the
            // same lazy lookup, alert and exists behaviour as the tab wrapper.
            _source.Append("function XrmSection(tabName,sectionName){this.SectionName=sectionName;this.TabName=tabName;this.XrmSectionObject;}XrmSection.prototype=(function(){var proto={};proto.initalize=function(){if(!this.XrmSectionObject)this.XrmSectionObject=Xrm.Page.ui.tabs.get(this.TabName).sections.get(this.SectionName);if(!this.XrmSectionObject){alert('Failed to execute the method.  The '+this.SectionName+' Section XRM object does not exist.');return false;}return true;};proto.exists=function(){if(!this.XrmSectionObject)this.XrmSectionObject=Xrm.Page.ui.tabs.get(this.TabName).sections.get(this.SectionName);if(!this.XrmSectionObject){return false;}return true;};proto.getLabel=function(){if(!this.initalize())return;return this.XrmSectionObject.getLabel();};proto.getParent=function(){if(!this.initalize())return;return this.XrmSectionObject.getParent();};proto.getVisible=function(){if(!this.initalize())return;return this.XrmSectionObject.getVisible();};proto.setLabel=function(value){if(!this.initalize())return;return this.XrmSectionObject.setLabel(value);};proto.setVisible=function(value){if(!this.initalize())return;return this.XrmSectionObject.setVisible(value);};return proto;})();");
        }

        private void AppendXrmNavigationClass()
        {
            // The generated navigation wrapper resolves the item from the form's navigation items,
            // with the same lazy lookup, alert and exists behaviour as the tab wrapper.
            _source.Append("function XrmNavigation(navigationName){this.NavigationName=navigationName;this.XrmNavigationObject;}XrmNavigation.prototype=(function(){var proto={};proto.initalize=function(){if(!this.XrmNavigationObject)this.XrmNavigationObject=Xrm.Page.ui.navigation.items.get(this.NavigationName);if(!this.XrmNavigationObject){alert('Failed to execute the method.  The '+this.NavigationName+' Navigation Item XRM object does not exist.');return false;}return true;};proto.exists=function(){if(!this.XrmNavigationObject)this.XrmNavigationObject=Xrm.Page.ui.navigation.items.get(this.NavigationName);if(!this.XrmNavigationObject){return false;}return true;};proto.getId=function(){if(!this.initalize())return;return this.XrmNavigationObject.getId();};proto.getLabel=function(){if(!this.initalize())return;return this.XrmNavigationObject.getLabel();};proto.getVisible=function(){if(!this.initalize())return;return this.XrmNavigationObject.getVisible();};proto.setFocus=function(){if(!this.initalize())return;return this.XrmNavigationObject.setFocus();};proto.setLabel=function(value){if(!this.initalize())return;return this.XrmNavigationObject.setLabel(value);};proto.setVisible=function(value){if(!this.initalize())return;return this.XrmNavigationObject.setVisible(value);};return proto;})();");
        }

        /// <summary>
        /// Lazy and order-preserving, so the cleaned array lines up index for index with the raw
        /// array.
        /// </summary>
        private IEnumerable<string> CleanValues(IEnumerable<string> uncleanValues)
        {
            foreach (var unclean in uncleanValues)
            {
                yield return CleanValue(unclean);
            }
        }

        /// <summary>
        /// Splits on the invalid characters, joins the pieces, then replaces '{' with '_'. For
        /// example, "{A-B}" splits into "{A" and "B", the empty trailing piece is dropped, they
        /// join as "{AB", and the result is "_AB". Different ids can clean to the same name.
        /// </summary>
        private string CleanValue(string unclean)
        {
            return string.Concat(unclean.Split(INVALID_CHARS, StringSplitOptions.RemoveEmptyEntries)).Replace('{', '_');
        }

        /// <summary>
        /// A blank name becomes entityName plus ".js", for example "account" gives "account.js".
        /// The suffix check is case-sensitive, so "Account.JS" becomes "Account.JS.js".
        /// </summary>
        private string GetFileName(string fileName, string entityName)
        {
            if (String.IsNullOrWhiteSpace(fileName))
                fileName = entityName + ".js";

            if (!fileName.EndsWith(".js"))
                fileName += ".js";

            return fileName;
        }
        #endregion
    }
}
