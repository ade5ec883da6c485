/*
 * Merges the per-spectrum result files of two search runs into one set of result files. Main reads
 * the spectrum title and file count from the first parameter file and loads the id map from the
 * first run's tmps directory. Then, for each spectrum file index, Merge pairs the two runs' .pfd
 * files. ReadPfd keeps only scans that have a single match. When both runs hit the same scan, the
 * higher score wins. Any hit taken from the second run has its protein ids rewritten through the
 * shared map before the merged file is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace merge2search {
	class Program {
		//先读入文件一，将spec相关信息记下来。
		static Tuple<string, int> GetSpecInfo(string path_param) {
			string spec_title = "";
			int spec_num = 0;
			foreach(string line in File.ReadAllLines(path_param)) {
				// Spaces are removed first, so "spec_num = 5" still matches; if a key appears more
				// than once, the last value wins.
				string line_new = line.Replace(" ", "");
				if(line_new.Contains("spec_num=")) {
					spec_num = int.Parse(line_new.Split('=')[1]);
				}
				else if(line_new.Contains("spec_title=")) {
					spec_title = line_new.Split('=')[1];
				}
			}
			return new Tuple<string, int>(spec_title, spec_num);
		}
		//将两次search的seq_id映射表记录下来，后面合并的时候需要用
		static void ReadDBIndex(string path_db_index, ref Dictionary<int, int> db_index) {
			foreach(string line in File.ReadAllLines(path_db_index)) {
				string[] tmps = line.Trim().Split(' ');
				int old_id = int.Parse(tmps[0]);
				int new_id = int.Parse(tmps[1]);
				// Each line is "old new"; Dictionary.Add throws on a repeated old id.
				db_index.Add(old_id, new_id);
			}
		}
		//根据srch计算得到的pfd结果读出来，随后和另一个进行比较
		static Tuple<int,double> ReadPfd(string path_pfd, ref Dictionary<string, string> psm_results) {
			string[] lines = File.ReadAllLines(path_pfd);
			int peptide_num = int.Parse(lines[0]);
			double threshold= double.Parse(lines[1]);
			int cursor = 2;
			while(cursor < lines.Length) {
				string pep_info_1 = lines[cursor].Trim();
				if(pep_info_1 == "") {
					cursor += 1;
				}
				else {
					string scan_info = pep_info_1.Split(' ')[0];
					// A record is a header line whose first token is the scan key, then a line
					// with the match count, then that many match lines; e.g. a count of 3 advances
					// the cursor by 5 lines.
					int multi_matched_num = int.Parse(lines[cursor+1].Trim());
					// Only scans with exactly one match are kept, stored as header and match line
					// joined by a tab; repeated single-match scans make Add throw.
					if(multi_matched_num == 1) {
						string pep_info_2 = lines[cursor + 2].Trim();
						psm_results.Add(scan_info, pep_info_1 + "\t" + pep_info_2);
					}
					cursor = cursor + multi_matched_num + 2;
				}

			}
			return new Tuple<int, double>(peptide_num, threshold);
		}
		//传入的必须时最终匹配上的pep结果，只看pvalue的大小即可直接得出
		static double GetPSMRefinedScore(string psm) {
			// Takes the sixth space-separated token of the match line.
			return double.Parse(psm.Split('\t')[1].Split(' ')[5]);
		}
		//需要替换PSM结果里面的protein_id的信息，在后面打pfd文件的时候需要用到
		static int Replace1Pep(ref string[] pep_infos, int start, ref Dictionary<int, int> db_index) {
			//ss千万不要因为和c++一样，直接写loop，而是每个take的单位看的时候都留一下，这样不容易错
			int cursor = start;
			cursor += 4;
			// The token at start+4 is the protein count n; each protein takes two tokens, and six
			// more fixed tokens follow before a flag. E.g. start=7 with n=2 puts the flag at 21.
			int match_pro_num = int.Parse(pep_infos[cursor]);
			cursor = cursor + 2 * match_pro_num + 6;
			// When the flag is 0, the returned cursor stays on the flag itself.
			if(int.Parse(pep_infos[cursor]) != 0) {
				cursor += 1;
				int detail_start = cursor;
				int detail_num = int.Parse(pep_infos[detail_start]);
				for(int i = 1; i <= detail_num; i++) {
					int pos = detail_start + i;
					int old_id = int.Parse(pep_infos[pos]);
					// Every id listed here must be in db_index, or the lookup throws.
					int new_id = db_index[old_id];
					pep_infos[pos] = new_id.ToString();
				}
				cursor = cursor + detail_num + 1;
				int protein_name_num = int.Parse(pep_infos[cursor]);
				// Steps past the name count and the names, so the result points at the next
				// peptide's block.
				cursor = cursor + protein_name_num + 1;
			}
			return cursor;//返回下一位置库中带有匹配信息的位置，也就是第二个pep的位置吧：总之是最后一个这个cursor
		}

		static string ReplaceProIds(string psm, ref Dictionary<int, int> db_index) {
			string[] fields = psm.Split('\t');
			string pep_infos = fields[1];
			string[] items = pep_infos.Split(' ');
			//beginning这个位置的数值必须一定是不带复写的，如果后面的位置的数值发生复写（include overlap），ok我昨天就是被坑在了这里结果len发生了更新
			int beginning = 7; //protein id的开始位置是pos为7的item
			int nxt_pep_id = Replace1Pep(ref items, beginning, ref db_index);//此处返回的是，第二个pep的pep_id的位置（下一个pep的len那里）
			Replace1Pep(ref items, nxt_pep_id, ref db_index);//意思是将如上的这两个pep的seqid替换掉，考虑到了overlap，pep的顺序
			fields[1] = string.Join(" ", items);
			return string.Join("\t", fields);
		}
		//分情况讨论，将两个结果进行合并，但是peptide的index号使用第一个search里面的结果（仅就merge过的结果进行匹配，0 ZB）
		static void Merge(string first_search_pfd, string second_search_pfd, string merged_pfd, ref Dictionary<int, int> db_index) {
			Dictionary<string, string> psm_first = new Dictionary<string, string>();
			Dictionary<string, string> psm_second = new Dictionary<string, string>();

			Tuple<int, double> infos1 = ReadPfd(first_search_pfd, ref psm_first);//这里记录下第一个PFD文件的阈值，后面写新的pfd时需要用
			ReadPfd(second_search_pfd, ref psm_second);
			// The union covers scans found in only one run; HashSet enumeration order sets the
			// output order.
			HashSet<string> union_scans = new HashSet<string>(psm_first.Keys);
			union_scans.UnionWith(psm_second.Keys);
			//有三种情况需要考虑，1. 两个唯一的hit匹配到了同一个谱峰：需要对分值进行判断，相等或第一个较大时留下第一个
			List<string> refined_search_results = new List<string>();
			foreach(string scan in union_scans) {
				if(psm_first.ContainsKey(scan) && psm_second.ContainsKey(scan)) {
					double score1 = GetPSMRefinedScore(psm_first[scan]);
					double score2 = GetPSMRefinedScore(psm_second[scan]);
					// A tie within 1e-5, or a larger first score, keeps the first run's hit
					// unchanged.
					if(Math.Abs(score1 - score2) <= 0.00001 || score1 >= score2) {
						refined_search_results.Add(psm_first[scan]);
					}
					else {
						// Second-run hits are always passed through ReplaceProIds, so their
						// protein ids follow the first run's numbering.
						refined_search_results.Add(ReplaceProIds(psm_second[scan], ref db_index));
					}
				}
				else if(psm_first.ContainsKey(scan)) {
					refined_search_results.Add(psm_first[scan]);
				}
				else {
					refined_search_results.Add(ReplaceProIds(psm_second[scan], ref db_index));
				}
			}
			//准备发布了，还需要将两次信息按照pfd文件的要求发布出来
			using (StreamWriter writer = new StreamWriter(merged_pfd)) {
				// The count written is the number of merged hits, not either input's header count;
				// the threshold comes from the first file only.
				writer.Write(string.Format("{0}\n", refined_search_results.Count));
				writer.Write(string.Format("{0}\n", infos1.Item2));
				foreach(string hit in refined_search_results) {
					string[] fields = hit.Split('\t');
					writer.Write(fields[0] + "\n");
					// Every kept hit has exactly one match, so the count line is always 1.
					writer.Write("1\n");
					writer.Write(fields[1] + "\n");
				}

			}
		}
		static void Main(string[] args) {
			Console.WriteLine("[merge2search] Merging two search results...");
			if (args.Length == 3) {
				//第一步：读入spec文件到记录中，随后要与record等信息进行关联
				string path_specparam1 = args[0];
				string path_specparam2 = args[1];
				string out_dir = args[2];  //新发布的目录
				// Only the first parameter file supplies the title and file count, so both runs
				// are assumed to share them.
				Tuple<string, int> spec_info = GetSpecInfo(path_specparam1);
				string spec_prefix = spec_info.Item1;
				int spec_num = spec_info.Item2;
				//第二步：读入database的映射index到dict里面
				string dir_search1 = Path.GetDirectoryName(path_specparam1) + Path.DirectorySeparatorChar + "tmps";
				string dir_search2 = Path.GetDirectoryName(path_specparam2) + Path.DirectorySeparatorChar + "tmps";

				string path_db_index = dir_search1 + Path.DirectorySeparatorChar + "db.index";
				Dictionary<int, int> db_index = new Dictionary<int, int>();
				ReadDBIndex(path_db_index, ref db_index);

				//第三步：对每个谱文件，分别读取两个search的pfd结果，随后在一定的原则下确定需要取舍的结果+修改结果里面的seqid->（确定哪个参数好，哪些结果重复啥的）
				for (int spec_i = 0; spec_i < spec_num; spec_i++) {
					//1. 先把文件读出来方便后面进行处理
					string pfd_search1 = string.Format("{0}" + Path.DirectorySeparatorChar + "{1}.File{2:d}.pfd", dir_search1, spec_prefix, spec_i);
					string pfd_search2 = string.Format("{0}" + Path.DirectorySeparatorChar + "{1}.File{2:d}.pfd", dir_search2, spec_prefix, spec_i);
					string out_pfd = string.Format("{0}" + Path.DirectorySeparatorChar + "{1}.File{2:d}.pfd", out_dir, spec_prefix, spec_i);
					//2.合并 + 替换index
					Merge(pfd_search1, pfd_search2, out_pfd, ref db_index);
				}
				Console.WriteLine("[merge2search] Merged done!");
			}
			else {
				Console.WriteLine("[merge2search] Usage: merge2search.exe param1 param2 out_folder");
			}
		}
	}
}
