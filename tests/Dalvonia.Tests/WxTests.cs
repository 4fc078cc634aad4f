using System;
using System.Collections.Generic;
using System.IO;
using WX.Doc;
using WX.GridCtrl.Extended;
using WX.MaskedEdit;
using WX.NetMacros;
using Xunit;

namespace Dalvonia.Tests
{
    public class WxTests
    {
        [Fact]
        public void ColumnCollection_ReportsInsertMoveRemove_RefusesColumnInUse()
        {
            ColumnPropertiesCollection oColumns = new ColumnPropertiesCollection();
            List<string> lstEvents = new List<string>();
            oColumns.OnChanged += (oSender, oEvent) => lstEvents.Add(oEvent.Operation + "@" + oEvent.StartIndex);
            ColumnProperties oA = new ColumnProperties("A"), oB = new ColumnProperties("B"), oC = new ColumnProperties("C");

            oColumns.Add(oA);
            oColumns.Add(oB);
            oColumns.Insert(1, oC);
            Assert.Equal(2, oB.Index);
            Assert.Throws<ArgumentException>(() => oColumns.Insert(0, oB));
            Assert.True(oColumns.Remove("A"));
            oColumns.Add(oA);

            Assert.Equal(new[] { "AddColumnOrRow@0", "AddColumnOrRow@1", "AddColumnOrRow@1", "RemoveColumnOrRow@0", "AddColumnOrRow@2" }, lstEvents);
            Assert.Equal(new[] { oC, oB, oA }, new List<ColumnProperties>(oColumns));
            Assert.Same(oA, oColumns["A"]);
        }

        [Fact]
        public void GridCollections_CancelledAdd_CopyToAndClearCounts_CellAttrCopyKeepsInheritance()
        {
            ColumnPropertiesCollection oColumns = new ColumnPropertiesCollection(3);
            oColumns.OnChanging += (oSender, oEvent) => oEvent.Cancel();
            oColumns.Add(new ColumnProperties("A"));
            Assert.Equal(3, oColumns.Count);
            ColumnProperties[] arrColumns = new ColumnProperties[5];
            oColumns.CopyTo(arrColumns, 1);
            Assert.Equal(2, arrColumns[3].Index);
            Assert.Null(arrColumns[4]);

            int nCleared = 0;
            oColumns = new ColumnPropertiesCollection(3);
            oColumns.OnChanged += (oSender, oEvent) => nCleared = oEvent.NumberOfAffectedItems;
            oColumns.Clear();
            Assert.Equal(3, nCleared);

            CellAttr oAttr = new CellAttr();
            Assert.Equal(oAttr.GetHashCode(), new CellAttr(oAttr).GetHashCode());
            Assert.Equal(oAttr, new CellAttr(oAttr));
        }

        [Fact]
        public void Tokenizer_SplitsMaskIntoTokens()
        {
            Assert.Equal(new[] { "##", "/", "##", "/", "####", " ", "99", ":", "99" }, new List<string>(new Tokenizer("##/##/#### 99:99", "/", " ", ":")));
            Assert.Equal(new[] { "(", "999", ") ", "999", "-", "9999" }, new List<string>(new Tokenizer("(999) 999-9999", "(", ") ", "-")));
            Assert.Equal(new[] { "####" }, new List<string>(new Tokenizer("####", "/")));
            Tokenizer oTwice = new Tokenizer("##/##", "/");
            new List<string>(oTwice);
            Assert.Equal(new[] { "##", "/", "##" }, new List<string>(oTwice));
        }

        [Fact]
        public void DocBases_WritesHtmlPageOfDocumentedAssembly()
        {
            DocBases oDocs = new DocBases();
            Assert.True(oDocs.Load(typeof(DocBases).Assembly, false));
            StringWriter oWriter = new StringWriter();

            oDocs.WriteHtml(oWriter, DocBasesHtmlMode.HelpProtocolWithDoxygenReferences, new RuntimeEnv(), typeof(ChangeOperation));

            string sHtml = oWriter.ToString();
            Assert.Contains("<p><b><i>Type <a href=\"help:ChangeOperation\"><code>WX.GridCtrl.Extended.ChangeOperation</code></a></i></b></p>", sHtml);
            Assert.Contains("<p>Base type: <a href=\"help:classSystem_1_1Enum.html\"><code>System.Enum</code></a>.</p>", sHtml);
            Assert.Contains("<tr><td><code>RemoveColumnOrRow</code></td><td>0001</td><td></td></tr>", sHtml);
            Assert.Contains("<p>What a ColumnOrRowCollection change event reports.</p>", sHtml);
        }
    }
}
