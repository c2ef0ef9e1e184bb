using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class TrayTests {
  [Fact]
  public void Job01_StartListensOnThePipeAndGreets() {
    using (Tray tray = new Tray()) {
      Assert.Equal("{\"type\":\"ready\",\"version\":\"1.0\"}", tray.Greeting);
      Assert.True(tray.Ui(() => tray.Get<NotifyIcon>("icon").Visible));
    }
  }
}
