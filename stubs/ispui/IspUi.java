// Stand-in for the verifier's Java GUI (ispui.jar), which can't be had here.
// `java -jar ispui.jar LOGFILE` opens a window that shows the verifier's log file: the process
// count (first line), the number of interleavings (the highest interleaving number of the call
// lines and `DEADLOCK I` lines), the deadlocked interleavings, and every line of the log.
// Closing the window ends the program (exit code 0); a log that can't be read gives a message on
// standard error and exit code 1; a missing argument gives exit code 2.

import java.awt.BorderLayout;
import java.awt.Font;
import java.io.IOException;
import java.nio.file.Files;
import java.nio.file.Paths;
import java.util.ArrayList;
import java.util.List;
import javax.swing.BorderFactory;
import javax.swing.JFrame;
import javax.swing.JLabel;
import javax.swing.JScrollPane;
import javax.swing.JTextArea;
import javax.swing.SwingUtilities;

public class IspUi
{
    public static void main(String[] args)
    {
        if (args.length != 1)
        {
            System.err.println("usage: java -jar ispui.jar LOGFILE");
            System.exit(2);
        }
        List<String> lines;
        int processes;
        try
        {
            lines = Files.readAllLines(Paths.get(args[0]));
            processes = Integer.parseInt(lines.isEmpty() ? "" : lines.get(0).trim());
        }
        catch (IOException | NumberFormatException ex)
        {
            System.err.println("ispui: cannot read the log file " + args[0] + ": " + ex);
            System.exit(1);
            return;
        }
        int interleavings = 0;
        List<String> deadlocks = new ArrayList<>();
        for (String line : lines.subList(1, lines.size()))
        {
            String[] fields = line.trim().split("\\s+");
            if (fields[0].equals("DEADLOCK") && fields.length > 1)
            {
                deadlocks.add(fields[1]);
                interleavings = Math.max(interleavings, Integer.parseInt(fields[1]));
            }
            else if (fields[0].matches("\\d+"))
            {
                interleavings = Math.max(interleavings, Integer.parseInt(fields[0]));
            }
        }
        String summary = "Processes: " + processes + "    Interleavings: " + interleavings
            + "    Deadlocked: " + (deadlocks.isEmpty() ? "none" : String.join(", ", deadlocks));
        SwingUtilities.invokeLater(() -> show(args[0], summary, String.join("\n", lines)));
    }

    private static void show(String logFile, String summary, String text)
    {
        JFrame frame = new JFrame("ISP - " + logFile);
        frame.setDefaultCloseOperation(JFrame.EXIT_ON_CLOSE);
        JLabel label = new JLabel(summary);
        label.setBorder(BorderFactory.createEmptyBorder(6, 6, 6, 6));
        JTextArea area = new JTextArea(text);
        area.setEditable(false);
        area.setFont(new Font(Font.MONOSPACED, Font.PLAIN, 12));
        area.setCaretPosition(0);
        frame.add(label, BorderLayout.NORTH);
        frame.add(new JScrollPane(area), BorderLayout.CENTER);
        frame.setSize(800, 500);
        frame.setLocationRelativeTo(null);
        frame.setVisible(true);
    }
}
